// Stands in for the host framework's download types (Context.Interfaces.AutoUpdate).
using System;
using System.IO;
using System.Net;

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

	public interface IDownloadService
	{
		void Start();
		void Stop();
		void Download(string sourcePath, FileInfo targetFile, long sourceSize, byte[] md5Hash, DownloadStatusCallback statusCallback);
		CookieContainer CookieContainer { get; }
	}
}
