// Stands in for the host framework's download types (Context.Interfaces.AutoUpdate).
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace Context.Interfaces.AutoUpdate
{
	public enum DownloadStatus
	{
		Begin,
		Retry,
		Progress,
		Next,
		Complete,
		Stop,
		Abort,
		Fail,
		VerifyFailed
	}

	public interface IDownloadRequestStatus
	{
		string SourcePath { get; set; }
		long SourceSize { get; set; }
		long SourceProgress { get; set; }
		FileInfo TargetFile { get; set; }
		Exception Exception { get; set; }
		DownloadStatus Status { get; set; }
	}

	public delegate void DownloadStatusCallback(IDownloadRequestStatus status);

	[Guid("D23F1EAE-174A-40B9-9BEB-0E0A71AAC0AB")]
	public interface IDownloadService
	{
		void Start();
		void Stop();
		void Download(string sourcePath, FileInfo targetFile, long sourceSize, byte[] md5Hash, DownloadStatusCallback statusCallback);
		CookieContainer CookieContainer { get; }
	}
}
