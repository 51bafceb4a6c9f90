/*
 * Keeps a list of FileSystemWatcher objects, one per added path and including subdirectories, that
 * forward change, create, delete and rename events to one listener. Raising is governed by a
 * nesting counter: each EnableRaisingEvents must be matched by a DisableRaisingEvents. Watchers
 * added while the counter is positive start raising at once. Watcher creation and toggling run
 * inside the optional impersonation context. SyncRoot exposes the lock taken by Clear and the
 * enable and disable calls; Add and Remove take no lock themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MelreLin.Communication.Channels.FileSystem.Security;

namespace MelreLin.Communication.Channels
{
	internal class FileSystemWatchers
	{
		private readonly IFileSystemListener listener;
		private readonly List<FileSystemWatcher> watchers;
		private readonly object lockWatcher;
		private readonly ImpersonationContext impersonationContext;
		private int enableRaisingEvents; // 0 - not set, >0 - raising, <0 - not raising

		public FileSystemWatchers(IFileSystemListener listener, ImpersonationContext impersonationContext)
		{
			this.listener = listener;
			this.impersonationContext = impersonationContext;
			watchers = new List<FileSystemWatcher>();
			lockWatcher = new object();
		}

		public object SyncRoot
		{
			get { return lockWatcher; }
		}

		public FileSystemWatcher Add(string path)
		{
			if (string.IsNullOrEmpty(path))
				return null;

			// A using block accepts the null returned when there is no impersonation context, and
			// then disposes nothing.
			using (GetImpersonationContext())
			{
				var watcher = new FileSystemWatcher();
				watcher.Path = path;
				watcher.IncludeSubdirectories = true;
				watcher.Changed += listener.FileSystemChanged;
				watcher.Created += listener.FileSystemCreated;
				watcher.Deleted += listener.FileSystemDeleted;
				watcher.Renamed += listener.FileSystemRenamed;
				watchers.Add(watcher);

				// A new watcher adopts the current state, so one added between Enable and Disable
				// starts raising immediately.
				if (enableRaisingEvents > 0)
					watcher.EnableRaisingEvents = true;

				return watcher;
			}
		}

		public void Remove(string path)
		{
			// Only the first watcher whose Path matches the string exactly is removed.
			FileSystemWatcher watcher = watchers.Find(x => x.Path == path);

			if (watcher != null)
			{
				watchers.Remove(watcher);
				watcher.EnableRaisingEvents = false;
				watcher.Dispose();
			}
		}

		public void Clear()
		{
			lock (lockWatcher)
			{
				// Resetting to 0 means the next EnableRaisingEvents brings the count to 1 and
				// turns watchers on.
				enableRaisingEvents = 0;

				foreach (var watcher in watchers)
				{
					// this thing can be a pain in the neck
					try
					{
						watcher.Dispose();
					}
					catch
					{
					}
				}

				watchers.Clear();
			}
		}

		public void EnableRaisingEvents()
		{
			lock (lockWatcher)
			{
				using (GetImpersonationContext())
				{
					// After two Disable calls the count is -2; one Enable only brings it to -1, so
					// watchers stay off until a second Enable.
					enableRaisingEvents++;

					if (enableRaisingEvents > 0)
					{
						foreach (var watcher in watchers)
						{
							watcher.EnableRaisingEvents = true;
						}
					}
				}
			}
		}

		public void DisableRaisingEvents()
		{
			lock (lockWatcher)
			{
				enableRaisingEvents--;

				using (GetImpersonationContext())
				{
					// Any count at or below zero turns every watcher off, while going from 2 to 1
					// leaves them raising.
					if (enableRaisingEvents <= 0)
					{
						foreach (var watcher in watchers)
						{
							watcher.EnableRaisingEvents = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null when no impersonation context was supplied.
		/// </summary>
		private IDisposable GetImpersonationContext()
		{
			if (impersonationContext == null)
				return null;

			return impersonationContext.Impersonate();
		}
	}
}
