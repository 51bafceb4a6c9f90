/*
 * Implements IFileSystem by sending every operation to LongPathHelper, picking the directory or
 * the file call by first checking whether the path is an existing directory. Streams come from a
 * raw SafeFileHandle, opened with access and share flags mapped from the .NET enums and wrapped in
 * a FileStream. The delete helpers fall back to moving the item into a temp directory from
 * FileUtils when deletion throws. They rethrow the delete error only if that move also fails.
 * WriteFile and GetFileCopy copy through FileUtils.CopyStream and clean up their partial output
 * when the copy fails.
 */
using System;
using System.IO;
using System.Text;

using Microsoft.Win32.SafeHandles;

using MelreLin.Communication.Interfaces;

using FileMode = System.IO.FileMode;

namespace MelreLin.Communication.Channels.FileSystem.LongPath
{
	internal class LongPathFileSystem : IFileSystem
	{
		public bool DirectoryExists(string path)
		{
			return LongPathHelper.DirectoryExists(path);
		}

		public bool FileExists(string path)
		{
			return LongPathHelper.FileExists(path);
		}

		/// <summary>
		/// Any path that is not an existing directory is treated as a file, including a path that
		/// does not exist at all; existence is not checked here.
		/// </summary>
		public IFileSystemInfo GetFileSystemInfo(string path)
		{
			if (DirectoryExists(path))
				return new LongPathFileSystemInfo(path, isDirectory: true);
			return new LongPathFileSystemInfo(path, isDirectory: false);
		}

		public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
		{
			// GenericAll stays only for access values other than Read, Write and ReadWrite; for
			// example, ReadWrite becomes GenericRead | GenericWrite.
			var sharedModeAndAccess = LongPathHelper.FileAccessFlags.GenericAll;
			switch (access)
			{
				case FileAccess.Read:
					sharedModeAndAccess = LongPathHelper.FileAccessFlags.GenericRead;
					break;
				case FileAccess.Write:
					sharedModeAndAccess = LongPathHelper.FileAccessFlags.GenericWrite;
					break;
				case FileAccess.ReadWrite:
					sharedModeAndAccess = LongPathHelper.FileAccessFlags.GenericRead | LongPathHelper.FileAccessFlags.GenericWrite;
					break;
			}
			// FileMode has the values of the creation dispositions; Append opens or creates the file
			// and writes at its end.
			var creationDisposition = (LongPathHelper.CreationDisposition)(mode == FileMode.Append ? FileMode.OpenOrCreate : mode);
			// The share value is cast straight across, so FileShare and FileShareFlags must have
			// matching numeric values; the FileStream takes over the handle, and disposing the
			// stream closes it.
			SafeFileHandle handle = LongPathHelper.CreateFileHandle(path, creationDisposition, sharedModeAndAccess, (LongPathHelper.FileShareFlags)share);
			var stream = new FileStream(handle, access);
			// The handle was opened with OpenOrCreate and starts at position 0, so Append has to
			// seek to the end itself.
			if (mode == FileMode.Append)
				stream.Seek(0, SeekOrigin.End);
			return stream;
		}

		public Stream OpenFile(IFileSystemInfo file, FileMode mode, FileAccess access, FileShare share)
		{
			return OpenFile(file.FullName, mode, access, share);
		}

		public DateTime GetLastWriteTime(string path)
		{
			return LongPathHelper.GetFileLastWriteTime(path);
		}

		/// <summary>
		/// A source that is not an existing directory, including a missing one, goes to MoveFile.
		/// </summary>
		public void Move(string oldPath, string path)
		{
			if (DirectoryExists(oldPath))
				LongPathHelper.MoveDirectory(oldPath, path);
			else
				LongPathHelper.MoveFile(oldPath, path);
		}

		public IFileSystemInfo CreateDirectory(string path)
		{
			LongPathHelper.CreateDirectory(path);
			return new LongPathFileSystemInfo(path, isDirectory: true);
		}

		/// <summary>
		/// The recursive flag matters only for directories.
		/// </summary>
		public void Delete(string path, bool recursive)
		{
			if (LongPathHelper.DirectoryExists(path))
				LongPathHelper.DeleteDirectory(path, recursive);
			else
				LongPathHelper.DeleteFile(path);
		}

		public void DeleteOrMoveToTemp(string path, bool deleteHiddenFiles)
		{
			if (LongPathHelper.DirectoryExists(path))
				DeleteOrMoveToTempDirectory(path, deleteHiddenFiles);
			else
				DeleteOrMoveToTempFile(path);
		}

		private static void DeleteOrMoveToTempFile(string fileName)
		{
			// A missing file is not an error here; the method returns without doing anything.
			if (!LongPathHelper.FileExists(fileName))
				return;

			try
			{
				LongPathHelper.DeleteFile(fileName);
			}
			catch
			{
				try
				{
					// Each failed file gets its own temp directory, so the moved copy keeps its
					// original name without clashing with others.
					string tempDir = FileUtils.CreateTempDirectoryFor(fileName);
					string tempPath = Path.Combine(tempDir, Path.GetFileName(fileName));
					LongPathHelper.MoveFile(fileName, tempPath);
					return;
				}
				catch
				{
				}

				// The move failure is swallowed and this rethrows the original delete exception.
				throw;
			}
		}

		private static void DeleteOrMoveToTempDirectory(string directoryName, bool deleteHiddenFiles)
		{
			// Trimming the trailing separator makes Path.GetFileName return the last folder name:
			// "C:\a\b\" gives "b" rather than an empty string.
			directoryName = directoryName.TrimEnd(Path.DirectorySeparatorChar);
			try
			{
				if (deleteHiddenFiles)
				{
					DeleteDirectoryWithHiddenFiles(directoryName);
				}
				else
				{
					// Recursive is false here; if the delete throws, the directory is moved aside
					// instead.
					LongPathHelper.DeleteDirectory(directoryName, false);
				}
			}
			catch
			{
				try
				{
					string tempDir = FileUtils.CreateTempDirectoryFor(directoryName);
					string tempPath = Path.Combine(tempDir, Path.GetFileName(directoryName));
					LongPathHelper.MoveDirectory(directoryName, tempPath);
					return;
				}
				catch
				{
				}

				throw;
			}
		}

		private static void DeleteDirectoryWithHiddenFiles(string directoryName)
		{
			// Only hidden files directly inside the directory are removed; other files and
			// subdirectories remain for the non-recursive delete to deal with.
			foreach (string fileName in LongPathHelper.GetFiles(directoryName, "*"))
			{
				if ((LongPathHelper.GetFileAttributes(fileName) & LongPathHelper.FileAttributesFlags.Hidden) == LongPathHelper.FileAttributesFlags.Hidden)
					LongPathHelper.DeleteFile(fileName); // hidden files like '.svn' and '.DS_Store'
			}

			LongPathHelper.DeleteDirectory(directoryName, false);
		}

		public void WriteAllBytes(string path, byte[] data)
		{
			// CreateAlways truncates an existing file, and read sharing lets others read it while
			// it is being written.
			SafeFileHandle fileHandle = LongPathHelper.CreateFileHandle(path, LongPathHelper.CreationDisposition.CreateAlways, LongPathHelper.FileAccessFlags.GenericWrite, LongPathHelper.FileShareFlags.Read);
			using (var writer = new FileStream(fileHandle, FileAccess.Write))
			{
				writer.Write(data, 0, data.Length);
			}
		}

		public void WriteAllText(string path, string text, Encoding encoding)
		{
			SafeFileHandle fileHandle = LongPathHelper.CreateFileHandle(path, LongPathHelper.CreationDisposition.CreateAlways, LongPathHelper.FileAccessFlags.GenericWrite, LongPathHelper.FileShareFlags.Read);
			using (var output = new FileStream(fileHandle, FileAccess.Write))
			{
				// Disposing the StreamWriter flushes the encoded text into the file stream before
				// the outer using closes it.
				using (var writer = new StreamWriter(output, encoding))
				{
					writer.Write(text);
				}
			}
		}

		public void WriteFile(string path, Stream stream, Action<long> progress)
		{
			// Create truncates any existing file; a failed copy removes the partial file instead
			// of leaving it, and its error reaches the caller.
			using (Stream fileStream = OpenFile(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
			{
				try
				{
					FileUtils.CopyStream(stream, fileStream, progress);
				}
				catch
				{
					// Closing first releases the unshared handle, so the delete or move can reach
					// the file.
					fileStream.Close();
					DeleteOrMoveToTemp(path, false);
					throw;
				}
			}
		}

		public Stream GetFileCopy(string fullPath, Action<long> progress)
		{
			// open file in shared mode
			IFileSystemInfo file = GetFileSystemInfo(fullPath);
			// The temp stream is sized from the length at this moment, and the source may still
			// grow or shrink during the copy because writers are allowed.
			Stream tempStream = FileUtils.CreateTempStream(file.Length);
			try
			{
				// Sharing Read, Write and Delete lets other processes keep using the file while it
				// is copied.
				using (Stream srcFileStream = OpenFile(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
				{
					FileUtils.CopyStream(srcFileStream, tempStream, progress);
					tempStream.Position = 0; // rewind to the beginning, because it can work incorrectly without it
					return tempStream;
				}
			}
			catch
			{
				// On success the caller owns the returned stream; on failure it is closed here
				// before rethrowing.
				tempStream.Close();
				throw;
			}
		}
	}
}
