/*
 * Carries one queued download request's arguments from Download to its thread-pool worker; a null
 * MD5Hash skips verification.
 */
using System.IO;
using Context.Interfaces.AutoUpdate;

namespace MelreLin.Communication
{
    internal class DownloadFileInfo
    {
        public string SourcePath { get; set; }

        public FileInfo TargetFile { get; set; }

        public long SourceSize { get; set; }

        public byte[] MD5Hash { get; set; }

        public DownloadStatusCallback Callback { get; set; }
    }
}
