/*
 * Adapts a System.IO FileSystemInfo to IFileSystemInfo by forwarding each member to it and
 * wrapping listed children the same way.
 */
using System;
using MelreLin.Communication.Interfaces;
using System.IO;

namespace MelreLin.Communication.Channels.FileSystem
{
	class StandardFileSystemInfo : IFileSystemInfo
	{
		private FileSystemInfo fi;

		internal StandardFileSystemInfo(FileSystemInfo fi)
		{
			this.fi = fi;
		}

		#region IFileSystemInfo Members

		public string Name
		{
			get { return fi.Name; }
		}

		public string FullName
		{
			get { return fi.FullName; }
		}

		public long Length
		{
			// Valid only for files: for a directory the cast to FileInfo throws
			// InvalidCastException.
			get { return ((FileInfo)fi).Length; }
		}

		public bool Exists
		{
			// FileSystemInfo caches what it reads, so values may describe the disk as of the first
			// read.
			get { return fi.Exists; }
		}

		public bool IsDirectory
		{
			get { return fi is DirectoryInfo; }
		}

		public FileAttributes Attributes
		{
			get { return fi.Attributes; }
		}

		public DateTime LastWriteTime
		{
			get
			{
				return fi.LastWriteTime;
			}
			set
			{
				fi.LastWriteTime = value;
			}
		}

		public DateTime CreationTime
		{
			get
			{
				return fi.CreationTime;
			}
		}

		public IFileSystemInfo[] GetFileSystemInfos()
		{
			// Valid only for directories: for a file the cast to DirectoryInfo throws
			// InvalidCastException.
			var items = ((DirectoryInfo)fi).GetFileSystemInfos();
			var res = new IFileSystemInfo[items.Length];
			for (var i = 0; i < items.Length; i++)
				res[i] = new StandardFileSystemInfo(items[i]);
			return res;
		}

		#endregion
	}
}
