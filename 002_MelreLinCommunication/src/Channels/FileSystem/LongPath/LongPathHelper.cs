/*
 * Runs file and folder operations through kernel32 calls, giving each call the path with the
 * "\\?\" prefix that ToLongPath adds. A native call that fails is turned into an IOException by
 * ThrowLastError, which reads the thread's last Win32 error and so must run straight after the
 * failing call. Recursive folder creation and deletion, and the listings behind GetFiles and
 * GetDirectories, are built from these calls through Find. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace MelreLin.Communication.Channels.FileSystem.LongPath
{
	/// <summary>
	/// Win32 file calls on "\\?\" paths, which lifts the 260-character limit of System.IO. Paths are
	/// passed in their plain full form; the prefix is added here.
	/// </summary>
	internal static class LongPathHelper
	{
		[Flags]
		internal enum FileAccessFlags : uint
		{
			GenericRead = 0x80000000,
			GenericWrite = 0x40000000,
			GenericAll = 0x10000000
		}

		internal enum CreationDisposition : uint
		{
			CreateNew = 1,
			CreateAlways = 2,
			OpenExisting = 3,
			OpenAlways = 4,
			TruncateExisting = 5
		}

		/// <summary>
		/// Same bits as System.IO.FileShare.
		/// </summary>
		[Flags]
		internal enum FileShareFlags : uint
		{
			None = 0,
			Read = 1,
			Write = 2,
			Delete = 4
		}

		/// <summary>
		/// Same bits as System.IO.FileAttributes.
		/// </summary>
		[Flags]
		internal enum FileAttributesFlags : uint
		{
			Hidden = 0x2
		}

		/// <summary>
		/// GetFileAttributesW returns this value when the path cannot be read, and
		/// GetLastWin32Error then holds the cause.
		/// </summary>
		private const uint InvalidFileAttributes = 0xFFFFFFFF;
		private const uint DirectoryAttribute = 0x10;
		/// <summary>
		/// This is the FILE_WRITE_ATTRIBUTES access right, which is enough for SetFileTime without
		/// opening the content for writing.
		/// </summary>
		private const uint FileWriteAttributes = 0x100;
		private const uint OpenExisting = 3;
		private const uint FileFlagBackupSemantics = 0x02000000;

		private static class NativeMethods
		{
			[StructLayout(LayoutKind.Sequential)]
			internal struct FileTime
			{
				internal uint Low;
				internal uint High;
			}

			[StructLayout(LayoutKind.Sequential)]
			internal struct FileAttributeData
			{
				internal uint Attributes;
				internal FileTime CreationTime;
				internal FileTime LastAccessTime;
				internal FileTime LastWriteTime;
				internal uint SizeHigh;
				internal uint SizeLow;
			}

			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
			internal struct FindData
			{
				internal uint Attributes;
				internal FileTime CreationTime;
				internal FileTime LastAccessTime;
				internal FileTime LastWriteTime;
				internal uint SizeHigh;
				internal uint SizeLow;
				internal uint Reserved0;
				internal uint Reserved1;
				/// <summary>
				/// Each entry holds a single name, not a full path, so 260 characters is enough
				/// even for long paths.
				/// </summary>
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
				internal string FileName;
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
				internal string AlternateFileName;
			}

			/// <summary>
			/// SetLastError = true on each import is what lets ThrowLastError and Find read the
			/// error code through Marshal.GetLastWin32Error.
			/// </summary>
			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			internal static extern uint GetFileAttributesW(string fileName);

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			internal static extern bool GetFileAttributesExW(string fileName, int infoLevel, out FileAttributeData data);

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			internal static extern bool CreateDirectoryW(string path, IntPtr securityAttributes);

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			internal static extern bool RemoveDirectoryW(string path);

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			internal static extern bool DeleteFileW(string path);

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			internal static extern bool MoveFileW(string existingFileName, string newFileName);

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			internal static extern SafeFileHandle CreateFileW(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

			/// <summary>
			/// Passing IntPtr.Zero leaves the creation and access times unchanged, so only the last
			/// write time is set.
			/// </summary>
			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool SetFileTime(SafeFileHandle file, IntPtr creationTime, IntPtr lastAccessTime, ref long lastWriteTime);

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			internal static extern IntPtr FindFirstFileW(string fileName, out FindData findData);

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			internal static extern bool FindNextFileW(IntPtr findFile, out FindData findData);

			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool FindClose(IntPtr findFile);
		}

		public static bool DirectoryExists(string path)
		{
			uint attributes = NativeMethods.GetFileAttributesW(ToLongPath(path));
			// A folder needs both a successful query and the 0x10 directory bit; a missing path
			// gives 0xFFFFFFFF and so false.
			return attributes != InvalidFileAttributes && (attributes & DirectoryAttribute) != 0;
		}

		public static bool FileExists(string path)
		{
			uint attributes = NativeMethods.GetFileAttributesW(ToLongPath(path));
			// Any existing entry without the directory bit counts as a file.
			return attributes != InvalidFileAttributes && (attributes & DirectoryAttribute) == 0;
		}

		/// <summary>
		/// Creates missing parents too, as Directory.CreateDirectory does.
		/// </summary>
		public static void CreateDirectory(string path)
		{
			// Trimming makes GetDirectoryName return the real parent, e.g. "C:\a" for "C:\a\b\";
			// without it, it would return "C:\a\b".
			path = path.TrimEnd(Path.DirectorySeparatorChar);
			if (DirectoryExists(path))
				return;

			string parent = Path.GetDirectoryName(path);
			// GetDirectoryName returns null at a drive root, which ends the recursion, so parents
			// are created from the top down.
			if (!string.IsNullOrEmpty(parent))
				CreateDirectory(parent);

			// A failed create is accepted when the folder exists afterward, for example when
			// another process made it between the check and the call.
			if (!NativeMethods.CreateDirectoryW(ToLongPath(path), IntPtr.Zero) && !DirectoryExists(path))
				ThrowLastError(path);
		}

		public static void DeleteFile(string path)
		{
			if (!NativeMethods.DeleteFileW(ToLongPath(path)))
				ThrowLastError(path);
		}

		public static void DeleteDirectory(string path, bool recursive)
		{
			if (recursive)
			{
				// RemoveDirectoryW only removes empty folders, so files go first and then each
				// subfolder, depth first.
				foreach (string file in GetFiles(path, "*"))
					DeleteFile(file);
				foreach (string directory in GetDirectories(path, "*"))
					DeleteDirectory(directory, true);
			}

			if (!NativeMethods.RemoveDirectoryW(ToLongPath(path)))
				ThrowLastError(path);
		}

		public static void MoveDirectory(string sourcePath, string destinationPath)
		{
			// MoveFileW renames folders as well as files, so one call serves both.
			MoveFile(sourcePath, destinationPath);
		}

		public static void MoveFile(string sourcePath, string destinationPath)
		{
			if (!NativeMethods.MoveFileW(ToLongPath(sourcePath), ToLongPath(destinationPath)))
				ThrowLastError(sourcePath);
		}

		public static string[] GetFiles(string path, string searchPattern)
		{
			return Find(path, searchPattern, false);
		}

		public static string[] GetDirectories(string path, string searchPattern)
		{
			return Find(path, searchPattern, true);
		}

		public static FileAttributesFlags GetFileAttributes(string path)
		{
			uint attributes = NativeMethods.GetFileAttributesW(ToLongPath(path));
			if (attributes == InvalidFileAttributes)
				ThrowLastError(path);
			// The raw bits are cast as they are, so flags other than Hidden stay set without a
			// name.
			return (FileAttributesFlags)attributes;
		}

		public static long GetFileLength(string path)
		{
			NativeMethods.FileAttributeData data = GetAttributeData(path);
			// The two halves form one 64-bit size; for example, SizeHigh 1 and SizeLow 16 give
			// 4294967312 bytes.
			return ((long)data.SizeHigh << 32) | data.SizeLow;
		}

		public static DateTime GetFileCreationTime(string path)
		{
			return ToDateTime(GetAttributeData(path).CreationTime);
		}

		public static DateTime GetFileLastWriteTime(string path)
		{
			return ToDateTime(GetAttributeData(path).LastWriteTime);
		}

		public static void SetFileLastWriteTime(string path, DateTime lastWriteTime)
		{
			// Backup semantics lets the same call open a folder.
			using (SafeFileHandle handle = NativeMethods.CreateFileW(ToLongPath(path), FileWriteAttributes, (uint)(FileShareFlags.Read | FileShareFlags.Write | FileShareFlags.Delete), IntPtr.Zero, OpenExisting, FileFlagBackupSemantics, IntPtr.Zero))
			{
				if (handle.IsInvalid)
					ThrowLastError(path);
				// ToFileTime treats a local or unspecified time as local and converts it to UTC
				// FILETIME ticks.
				long fileTime = lastWriteTime.ToFileTime();
				if (!NativeMethods.SetFileTime(handle, IntPtr.Zero, IntPtr.Zero, ref fileTime))
					ThrowLastError(path);
			}
		}

		/// <summary>
		/// The last part of a folder path, e.g. "b" for "C:\a\b\".
		/// </summary>
		public static string GetDirectoryNameOnlyFromFilePath(string path)
		{
			return GetFileNameFromFilePath(path.TrimEnd(Path.DirectorySeparatorChar));
		}

		public static string GetFileNameFromFilePath(string path)
		{
			// Without a separator, LastIndexOf gives -1 and the whole path is returned; with a
			// trailing separator, the result is empty.
			return path.Substring(path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
		}

		public static SafeFileHandle CreateFileHandle(string path, CreationDisposition creationDisposition, FileAccessFlags access, FileShareFlags share)
		{
			// The handle is not closed here; the caller owns it and must dispose it.
			SafeFileHandle handle = NativeMethods.CreateFileW(ToLongPath(path), (uint)access, (uint)share, IntPtr.Zero, (uint)creationDisposition, 0, IntPtr.Zero);
			if (handle.IsInvalid)
				ThrowLastError(path);
			return handle;
		}

		private static string ToLongPath(string path)
		{
			// An already prefixed path is passed through unchanged, so the prefix is never
			// doubled.
			if (path.StartsWith(@"\\?\"))
				return path;
			// A UNC path such as "\\server\share\x" becomes "\\?\UNC\server\share\x", because
			// "\\?\" cannot sit in front of a leading "\\".
			if (path.StartsWith(@"\\"))
				return @"\\?\UNC\" + path.Substring(2);
			return @"\\?\" + path;
		}

		private static NativeMethods.FileAttributeData GetAttributeData(string path)
		{
			NativeMethods.FileAttributeData data;
			// Info level 0 is GetFileExInfoStandard.
			if (!NativeMethods.GetFileAttributesExW(ToLongPath(path), 0, out data))
				ThrowLastError(path);
			return data;
		}

		/// <summary>
		/// Local time, as FileInfo gives it.
		/// </summary>
		private static DateTime ToDateTime(NativeMethods.FileTime fileTime)
		{
			// High and low halves form the 64-bit FILETIME, which FromFileTime converts to local
			// time.
			return DateTime.FromFileTime(((long)fileTime.High << 32) | fileTime.Low);
		}

		/// <summary>
		/// Full paths of the entries of one kind directly in the folder; "." and ".." are left out.
		/// </summary>
		private static string[] Find(string path, string searchPattern, bool directories)
		{
			var result = new List<string>();
			// Exactly one separator ends the folder, so the pattern and each returned name join
			// without doubling it.
			string folder = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			NativeMethods.FindData data;
			IntPtr find = NativeMethods.FindFirstFileW(ToLongPath(folder + searchPattern), out data);
			// A value of -1 is INVALID_HANDLE_VALUE, meaning the search could not start.
			if (find == new IntPtr(-1))
			{
				// An empty folder gives ERROR_FILE_NOT_FOUND.
				if (Marshal.GetLastWin32Error() == 2)
					return result.ToArray();
				// ThrowLastError always throws, so an invalid handle never reaches the loop or
				// FindClose.
				ThrowLastError(path);
			}

			try
			{
				do
				{
					// In a do-while, continue jumps to the condition, so FindNextFileW still moves
					// past "." and "..".
					if (data.FileName == "." || data.FileName == "..")
						continue;
					// An entry is kept when its directory bit matches the kind asked for: folders
					// for GetDirectories, everything else for GetFiles.
					if (((data.Attributes & DirectoryAttribute) != 0) == directories)
						result.Add(folder + data.FileName);
				}
				while (NativeMethods.FindNextFileW(find, out data));
			}
			finally
			{
				// The search handle is released even when the loop throws.
				NativeMethods.FindClose(find);
			}

			return result.ToArray();
		}

		private static void ThrowLastError(string path)
		{
			int error = Marshal.GetLastWin32Error();
			// The message pairs the Win32 text with the path, and the inner exception keeps the
			// native error code.
			throw new IOException(string.Format("{0}: {1}", new Win32Exception(error).Message, path), new Win32Exception(error));
		}
	}
}
