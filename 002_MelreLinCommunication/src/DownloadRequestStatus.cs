/*
 * Status object created once per download attempt and passed to every callback of that attempt.
 * SourceProgress counts the bytes written so far, and Exception is set only on failure.
 */
using System;
using System.IO;
using Context.Interfaces.AutoUpdate;

namespace MelreLin.Communication
{
    internal class DownloadRequestStatus : IDownloadRequestStatus
    {
        public string SourcePath { get; set; }

        public long SourceSize { get; set; }

        public long SourceProgress { get; set; }

        public FileInfo TargetFile { get; set; }

        public Exception Exception { get; set; }

        public DownloadStatus Status { get; set; }
    }
}
