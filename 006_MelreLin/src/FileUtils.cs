using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace MelreLin
{
    internal static class FileUtils
    {
        // Larger content is buffered in a temp file rather than in memory.
        private const long MaxMemoryStreamSize = 4 * 1024 * 1024;

        /// <summary>
        /// Full path of the running program; its folder holds the config files and the other binaries.
        /// </summary>
        public static string EntryFile
        {
            get { return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location; }
        }

        public static string EntryDirectory
        {
            get { return Path.GetDirectoryName(EntryFile); }
        }

        /// <summary>
        /// A relative path is taken from the program's folder; an empty path stays empty.
        /// </summary>
        public static string GetAbsolutePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            return Path.GetFullPath(Path.Combine(EntryDirectory, path));
        }

        public static void EnsureDirectory(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        public static Stream CreateTempStream(long expectedSize)
        {
            if (expectedSize <= MaxMemoryStreamSize)
                return new MemoryStream();
            return new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.DeleteOnClose);
        }

        /// <summary>
        /// Reports the bytes copied so far after each block; an exception thrown by progress stops the copy.
        /// </summary>
        public static void CopyStream(Stream source, Stream target, Action<long> progress)
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, read);
                total += read;
                if (progress != null)
                    progress(total);
            }
        }

        /// <summary>
        /// A FileInfo or DirectoryInfo, or null when nothing exists at the path.
        /// </summary>
        public static FileSystemInfo GetFileSystemInfo(string path)
        {
            if (File.Exists(path))
                return new FileInfo(path);
            if (Directory.Exists(path))
                return new DirectoryInfo(path);
            return null;
        }

        public static void DeleteOrMoveToTempFile(string fileName)
        {
            if (!File.Exists(fileName))
                return;

            try
            {
                File.Delete(fileName);
            }
            catch
            {
                try
                {
                    File.Move(fileName, Path.Combine(CreateTempDirectoryFor(fileName), Path.GetFileName(fileName)));
                    return;
                }
                catch
                {
                }
                throw;
            }
        }

        /// <summary>
        /// Deletes an empty folder (after its hidden files when deleteHiddenFiles is set), else moves it to a temp folder.
        /// </summary>
        public static void DeleteOrMoveToTempDirectory(string directoryName, bool deleteHiddenFiles)
        {
            directoryName = directoryName.TrimEnd(Path.DirectorySeparatorChar);
            try
            {
                if (deleteHiddenFiles)
                {
                    foreach (var file in new DirectoryInfo(directoryName).GetFiles())
                    {
                        if ((file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                            file.Delete();
                    }
                }
                Directory.Delete(directoryName, false);
            }
            catch
            {
                try
                {
                    Directory.Move(directoryName, Path.Combine(CreateTempDirectoryFor(directoryName), Path.GetFileName(directoryName)));
                    return;
                }
                catch
                {
                }
                throw;
            }
        }

        /// <summary>
        /// A new, empty folder under the temp path to move the item into.
        /// </summary>
        public static string CreateTempDirectoryFor(string path)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            return tempDir;
        }

        /// <summary>
        /// Replaces target with source and deletes source, retrying once a second while the target is in use.
        /// </summary>
        public static void CopyAndDeleteFile(string source, string target, int retries)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.Copy(source, target, true);
                    File.Delete(source);
                    return;
                }
                catch (IOException)
                {
                    if (attempt >= retries)
                        throw;
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
