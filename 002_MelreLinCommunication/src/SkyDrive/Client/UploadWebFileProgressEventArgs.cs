/*
 * Holds the progress of one file upload for event handlers: the file name, the address, the bytes
 * sent so far and the total to send. It also carries a Cancel flag that handlers can set.
 */
using System;

using MelreLin.Communication.SkyDrive.Services.UsersService;

namespace MelreLin.Communication.SkyDrive.Client
{
	public class UploadWebFileProgressEventArgs : EventArgs
	{
		public string FileName { get; protected set; }

		public string Address { get; protected set; }

		public long BytesSent { get; protected set; }

		public long TotalBytesToSend { get; protected set; }

		public bool Cancel { get; set; }

		/// <summary>
		/// Only code in this assembly can create these. The values are stored as passed, with no
		/// checks.
		/// </summary>
		internal UploadWebFileProgressEventArgs(string fileName, string address, long bytesSent, long totalBytesToSend)
		{
			FileName = fileName;
			Address = address;
			BytesSent = bytesSent;
			TotalBytesToSend = totalBytesToSend;
		}
	}
}
