/*
 * Describes one file or directory entry, and GetFileSystemInfos returns its children as the same
 * interface so a tree can be walked.
 */
using System;
using System.IO;

namespace MelreLin.Communication.Interfaces {
    internal interface IFileSystemInfo {
        string Name { get; }

        string FullName { get; }

        long Length { get; }

        bool Exists { get; }

        bool IsDirectory { get; }

        FileAttributes Attributes { get; }

        DateTime CreationTime { get; }

        /// <summary>
        /// LastWriteTime is the only settable member here.
        /// </summary>
        DateTime LastWriteTime { get; set; }

        IFileSystemInfo[] GetFileSystemInfos();
    }
}
