/*
 * Carries out the file system operations directly through the local System.IO API. Paths that may
 * be either a file or a directory are checked with Directory.Exists first and otherwise treated as
 * files. Lookups of missing paths return a NonExistFileSystemInfo instead of null. WriteFile and
 * GetFileCopy both copy through FileUtils.CopyStream and report progress through the given
 * callback.
 */
using System;
using System.Text;
using MelreLin.Communication.Interfaces;
using System.IO;

namespace MelreLin.Communication.Channels.FileSystem
{
    class StandardFileSystem : IFileSystem
    {
        #region IFileSystem Members

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public IFileSystemInfo GetFileSystemInfo(string path)
        {
            // When FileUtils yields null, the path is wrapped in a NonExistFileSystemInfo, so this
            // method never returns null.
            var fi = FileUtils.GetFileSystemInfo(path);
            if (fi == null)
                return new NonExistFileSystemInfo(path);

            return new StandardFileSystemInfo(fi);
        }

        public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(path, mode, access, share);
        }

        public Stream OpenFile(IFileSystemInfo file, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(file.FullName, mode, access, share);
        }

        public DateTime GetLastWriteTime(string path)
        {
            return File.GetLastWriteTime(path);
        }

        public void Move(string oldPath, string path)
        {
            // A path that is not an existing directory goes to File.Move, so a missing source
            // throws there.
            if (Directory.Exists(oldPath))
                Directory.Move(oldPath, path);
            else
                File.Move(oldPath, path);
        }

        public IFileSystemInfo CreateDirectory(string path)
        {
            return new StandardFileSystemInfo(Directory.CreateDirectory(path));
        }

        public void Delete(string path, bool recursive)
        {
            // Same rule as Move: anything that is not an existing directory is deleted as a file,
            // and recursive matters only for directories.
            if (Directory.Exists(path))
                Directory.Delete(path, recursive);
            else
                File.Delete(path);
        }

        public void DeleteOrMoveToTemp(string path, bool deleteHiddenFiles)
        {
            if (Directory.Exists(path))
                FileUtils.DeleteOrMoveToTempDirectory(path, deleteHiddenFiles);
            else
                FileUtils.DeleteOrMoveToTempFile(path);
        }

        public void WriteAllBytes(string path, byte[] data)
        {
            File.WriteAllBytes(path, data);
        }

        public void WriteAllText(string path, string text, Encoding encoding)
        {
            File.WriteAllText(path, text, encoding);
        }

        /// <summary>
        /// FileMode.Create truncates any existing file. If the copy fails, the partial file is
        /// closed and removed, and the exception is rethrown.
        /// </summary>
        public void WriteFile(string path, Stream stream, Action<long> progress)
        {
            using (var file = OpenFile(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                try
                {
                    FileUtils.CopyStream(stream, file, progress);
                }
                catch
                {
                    // The handle is closed before cleanup because it was opened with
                    // FileShare.None, and the delete or move below would otherwise run against a
                    // file that is still open.
                    file.Close();
                    DeleteOrMoveToTemp(path, false);
                    throw;
                }
        }

        public Stream GetFileCopy(string fullPath, Action<long> progress)
        {
            var fileInfo = GetFileSystemInfo(fullPath);
            var outStream = FileUtils.CreateTempStream(fileInfo.Length);
            // On any failure the temp copy is closed and the exception is rethrown. On success the
            // caller owns the returned stream, rewound to position 0.
            try
            {
                using (var inStream = OpenFile(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    FileUtils.CopyStream(inStream, outStream, progress);
                    outStream.Position = 0;
                    return outStream;
                }
            }
            catch
            {
                outStream.Close();
                throw;
            }
        }

        #endregion
    }
}
