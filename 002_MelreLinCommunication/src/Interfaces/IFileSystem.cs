/*
 * Declares file and directory operations addressed either by path or by an IFileSystemInfo handle,
 * covering existence checks, opening streams, timestamps, moving, creating, deleting and writing
 * content.
 */
using System;
using System.IO;
using System.Text;

namespace MelreLin.Communication.Interfaces {
    internal interface IFileSystem {
        bool DirectoryExists(string path);

        bool FileExists(string path);

        IFileSystemInfo GetFileSystemInfo(string path);

        Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share);

        /// <summary>
        /// Overload that takes an entry already obtained from GetFileSystemInfo or CreateDirectory
        /// in place of a path string.
        /// </summary>
        Stream OpenFile(IFileSystemInfo file, FileMode mode, FileAccess access, FileShare share);

        DateTime GetLastWriteTime(string path);

        void Move(string oldPath, string path);

        IFileSystemInfo CreateDirectory(string path);

        void Delete(string path, bool recursive);

        void DeleteOrMoveToTemp(string path, bool deleteHiddenFiles);

        void WriteAllBytes(string path, byte[] data);

        void WriteAllText(string path, string text, Encoding encoding);

        /// <summary>
        /// The progress callback receives a long value; what it counts is left to the
        /// implementation.
        /// </summary>
        void WriteFile(string path, Stream stream, Action<long> progress);

        Stream GetFileCopy(string fullPath, Action<long> progress);
    }
}
