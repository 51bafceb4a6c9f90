/*
 * Wraps another file system so that each call runs under the identity set up by an impersonation
 * context. Every method opens ctx.Impersonate(), forwards to the inner file system, and lets the
 * using block undo the identity before returning. Infos from GetFileSystemInfo and CreateDirectory
 * are wrapped again, so their later property reads also impersonate. Streams from OpenFile are
 * passed back unwrapped, so reads and writes on them happen after the identity has been reverted.
 */
using System;
using System.Text;
using System.IO;
using MelreLin.Communication.Interfaces;

namespace MelreLin.Communication.Channels.FileSystem.Security
{
	class ImpersonateFileSystem : IFileSystem
	{
		private readonly IFileSystem fs;
		private readonly IImpersonationContext ctx;

		public ImpersonateFileSystem(IFileSystem fs, IImpersonationContext ctx)
		{
			this.fs = fs;
			this.ctx = ctx;
		}

		#region IFileSystem Members

		public bool DirectoryExists(string path)
		{
			bool res;
			// The result is stored inside the using block and returned after it, so the
			// impersonation is undone before the caller sees the value.
			using (ctx.Impersonate())
				res = fs.DirectoryExists(path);
			return res;
		}

		public bool FileExists(string path)
		{
			bool res;
			using (ctx.Impersonate())
				res = fs.FileExists(path);
			return res;
		}

		public IFileSystemInfo GetFileSystemInfo(string path)
		{
			IFileSystemInfo res;
			using (ctx.Impersonate())
				res = new ImpersonateFileSystemInfo(fs.GetFileSystemInfo(path), ctx);
			return res;
		}

		public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
		{
			Stream res;
			using (ctx.Impersonate())
				res = fs.OpenFile(path, mode, access, share);
			return res;
		}

		public Stream OpenFile(IFileSystemInfo file, FileMode mode, FileAccess access, FileShare share)
		{
			Stream res;
			using (ctx.Impersonate())
				res = fs.OpenFile(file, mode, access, share);
			return res;
		}

		public DateTime GetLastWriteTime(string path)
		{
			DateTime res;
			using (ctx.Impersonate())
				res = fs.GetLastWriteTime(path);
			return res;
		}

		public void Move(string oldPath, string path)
		{
			using (ctx.Impersonate())
				fs.Move(oldPath, path);
		}

		public IFileSystemInfo CreateDirectory(string path)
		{
			IFileSystemInfo res;
			using (ctx.Impersonate())
				res = new ImpersonateFileSystemInfo(fs.CreateDirectory(path), ctx);
			return res;
		}

		public void Delete(string path, bool recursive)
		{
			using (ctx.Impersonate())
				fs.Delete(path, recursive);
		}

		public void DeleteOrMoveToTemp(string path, bool deleteHiddenFiles)
		{
			using (ctx.Impersonate())
				fs.DeleteOrMoveToTemp(path, deleteHiddenFiles);
		}

		public void WriteAllBytes(string path, byte[] data)
		{
			using (ctx.Impersonate())
				fs.WriteAllBytes(path, data);
		}

		public void WriteAllText(string path, string text, Encoding encoding)
		{
			using (ctx.Impersonate())
				fs.WriteAllText(path, text, encoding);
		}

		public void WriteFile(string path, Stream stream, Action<long> progress)
		{
			using (ctx.Impersonate())
				fs.WriteFile(path, stream, progress);
		}

		public Stream GetFileCopy(string fullPath, Action<long> progress)
		{
			// Calls this class's own GetFileSystemInfo, so the info comes back wrapped and reading
			// its Length impersonates by itself, before the block below.
			var fileInfo = GetFileSystemInfo(fullPath);
			var outStream = FileUtils.CreateTempStream(fileInfo.Length);
			try
			{
				using (ctx.Impersonate())
					using (var inStream = fs.OpenFile(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
					{
						FileUtils.CopyStream(inStream, outStream, progress);
						// The temp copy is rewound so the caller reads it from the start, and from
						// here the caller owns it.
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
