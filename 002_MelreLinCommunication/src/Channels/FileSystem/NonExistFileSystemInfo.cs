/*
 * Stands in for a path that has nothing on disk, so callers get an object instead of null: only
 * the path and its last segment are reported, for example "C:\dir\a.txt" gives Name "a.txt", and
 * every other member returns an empty or zero value.
 */
using System;
using System.IO;
using MelreLin.Communication.Interfaces;

namespace MelreLin.Communication.Channels.FileSystem
{
	internal class NonExistFileSystemInfo : IFileSystemInfo
	{
		private string path;
		internal NonExistFileSystemInfo(string path)
		{
			this.path = path;
		}

		#region IFileSystemInfo Members

		public string Name
		{
			get
			{
				return Path.GetFileName(path);
			}
		}

		public string FullName
		{
			get
			{
				return path;
			}
		}

		public long Length
		{
			get
			{
				return 0;
			}
		}

		public bool Exists
		{
			get
			{
				return false;
			}
		}

		public bool IsDirectory
		{
			get
			{
				return false;
			}
		}

		public FileAttributes Attributes
		{
			get
			{
				return 0;
			}
		}

		public DateTime CreationTime
		{
			get
			{
				return DateTime.MinValue;
			}
		}

		public DateTime LastWriteTime
		{
			get
			{
				return DateTime.MinValue;
			}
			// Writes are ignored, so the getter keeps returning DateTime.MinValue.
			set
			{
			}
		}

		public IFileSystemInfo[] GetFileSystemInfos()
		{
			return new IFileSystemInfo[0];
		}

		#endregion
	}
}
