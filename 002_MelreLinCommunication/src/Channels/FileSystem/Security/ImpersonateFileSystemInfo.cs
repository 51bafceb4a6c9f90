/*
 * Wraps an info from another file system so that reads that touch the disk, and the LastWriteTime
 * setter, run under the impersonation context. Name, FullName and IsDirectory are read directly
 * without it.
 */
using System;
using MelreLin.Communication.Interfaces;
using System.IO;

namespace MelreLin.Communication.Channels.FileSystem.Security
{
	class ImpersonateFileSystemInfo : IFileSystemInfo
	{
		private readonly IFileSystemInfo fi;
		private readonly IImpersonationContext ctx;

		public ImpersonateFileSystemInfo(IFileSystemInfo fi, IImpersonationContext ctx)
		{
			this.fi = fi;
			this.ctx = ctx;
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
			get
			{
				long res;
				using (ctx.Impersonate())
					res = fi.Length;
				return res;
			}
		}

		public bool Exists
		{
			get
			{
				bool res;
				using (ctx.Impersonate())
					res = fi.Exists;
				return res;
			}
		}

		public bool IsDirectory
		{
			get { return fi.IsDirectory; }
		}

		public FileAttributes Attributes
		{
			get
			{
				FileAttributes res;
				using (ctx.Impersonate())
					res = fi.Attributes;
				return res;
			}
		}

		public DateTime CreationTime
		{
			get
			{
				DateTime res;
				using (ctx.Impersonate())
					res = fi.CreationTime;
				return res;
			}
		}

		public DateTime LastWriteTime
		{
			get
			{
				DateTime res;
				using (ctx.Impersonate())
					res = fi.LastWriteTime;
				return res;
			}
			set
			{
				using (ctx.Impersonate())
					fi.LastWriteTime = value;
			}
		}

		public IFileSystemInfo[] GetFileSystemInfos()
		{
			using (ctx.Impersonate())
			{
				// Children are listed under impersonation and each is wrapped with the same
				// context, so lookups further down the tree impersonate too. A child's wrapper
				// does not impersonate until one of its own members is read.
				var items = fi.GetFileSystemInfos();
				var res = new IFileSystemInfo[items.Length];
				for (var i = 0; i < items.Length; i++)
					res[i] = new ImpersonateFileSystemInfo(items[i], ctx);
				return res;
			}
		}

		#endregion
	}
}
