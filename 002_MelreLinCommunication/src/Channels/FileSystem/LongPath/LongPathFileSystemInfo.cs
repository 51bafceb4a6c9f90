/*
 * Describes one path as an IFileSystemInfo whose file-or-directory kind is fixed when it is
 * constructed. Except for FullName and IsDirectory, every property asks LongPathHelper again on
 * each read. Values therefore follow the disk at read time rather than a snapshot.
 */
using System;
using System.IO;

using MelreLin.Communication.Interfaces;

namespace MelreLin.Communication.Channels.FileSystem.LongPath
{
	internal class LongPathFileSystemInfo : IFileSystemInfo
	{
		private readonly string path;
		private readonly bool isDirectory;

		public LongPathFileSystemInfo(string path, bool isDirectory)
		{
			this.path = path;
			this.isDirectory = isDirectory;
		}

		public string Name
		{
			// The kind chosen at construction decides which name helper runs; it is never checked
			// again against the disk.
			get { return isDirectory ? LongPathHelper.GetDirectoryNameOnlyFromFilePath(path) : LongPathHelper.GetFileNameFromFilePath(path); }
		}

		public string FullName
		{
			get { return path; }
		}

		public long Length
		{
			// Directories report 0 without any disk access.
			get { return isDirectory ? 0 : LongPathHelper.GetFileLength(path); }
		}

		public bool Exists
		{
			get { return isDirectory ? LongPathHelper.DirectoryExists(path) : LongPathHelper.FileExists(path); }
		}

		public bool IsDirectory
		{
			get { return isDirectory; }
		}

		public FileAttributes Attributes
		{
			get
			{
				// The helper's attribute flags are cast directly, so their values must match
				// FileAttributes.
				return (FileAttributes)LongPathHelper.GetFileAttributes(path);
			}
		}

		public DateTime CreationTime
		{
			get { return LongPathHelper.GetFileCreationTime(path); }
		}

		public DateTime LastWriteTime
		{
			get { return LongPathHelper.GetFileLastWriteTime(path); }
			set { LongPathHelper.SetFileLastWriteTime(path, value); }
		}

		public IFileSystemInfo[] GetFileSystemInfos()
		{
			// The result lists all directories first, then all files, in an array sized to hold
			// both counts exactly.
			string[] directories = LongPathHelper.GetDirectories(path, "*");
			string[] files = LongPathHelper.GetFiles(path, "*");

			var infos = new IFileSystemInfo[directories.Length + files.Length];
			int index = 0;

			foreach (string directory in directories)
			{
				infos[index] = new LongPathFileSystemInfo(directory, isDirectory: true);
				index++;
			}

			foreach (string file in files)
			{
				infos[index] = new LongPathFileSystemInfo(file, isDirectory: false);
				index++;
			}

			return infos;
		}
	}
}
