namespace MelreLin.Communication.UI.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using MelreLin.Communication.UI.Forms;
    using MelreLin.Communication.UI.Model;

    /// <summary>
    /// AccountForm controller.
    /// </summary>
    internal class AccountController
    {
        /// <summary>
        /// The full crawl under the root goes at most this many levels deep, while change events
        /// crawl only one level.
        /// </summary>
        private const int MaxCrawlDepth = 5;

        /// <summary>The module.</summary>
        private readonly Module module;

        /// <summary>AccountForm.</summary>
        private readonly AccountForm view;

        /// <summary>Configuration.</summary>
        private readonly ConfigDataModel configData;

        /// <summary>FileSystemWatcher.</summary>
        private FileSystemWatcher watcher;

        /// <summary>
        /// Watched folders. Watcher events change them on pool threads, so every use locks the
        /// dictionary itself, as the view does when it reads it.
        /// </summary>
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>();

        /// <summary>
        /// Initializes a new instance of the AccountController class.
        /// </summary>
        /// <param name="module">The Module.</param>
        /// <param name="view">The AccountForm.</param>
        public AccountController(Module module, AccountForm view)
        {
            this.module = module;
            this.view = view;
            this.configData = module.Config;
        }

        /// <summary>Updates the root folder.</summary>
        internal void UpdateRootFolder()
        {
            // Any earlier watcher is stopped first so a changed root folder never keeps events
            // coming from the old path.
            this.StopWatcher();

            if (this.configData != null && !string.IsNullOrEmpty(this.configData.RootFolder))
            {
                // Only the last path segment of the configured name is shown as the caption.
                var rootFolder = Path.GetFileName(this.configData.RootFolderName);

                lock (this.folders)
                {
                    // The dictionary is emptied, so entries from a previous root never carry
                    // over.
                    this.folders.Clear();
                    try
                    {
                        // A failed crawl is only logged; the view and watcher still update with
                        // whatever entries were collected before the failure.
                        JunctionPoint.CrawlReparsePoints(new DirectoryInfo(this.configData.RootFolderPath), this.folders, MaxCrawlDepth);
                    }
                    catch (Exception e)
                    {
                        this.module.LogError(e);
                    }
                    this.view.RootFolderCaption = rootFolder;
                    this.view.UpdateFoldersControl(this.folders);
                }
                this.StartWatcher();
            }
        }

        /// <summary>Starts the watcher.</summary>
        private void StartWatcher()
        {
            try
            {
                // The watcher is created inside the impersonation context so the path is opened
                // under that identity; the context ends when the using block exits.
                using (this.module.GetImpersonationContext())
                {
                    this.watcher = new FileSystemWatcher();
                    this.watcher.Path = this.configData.RootFolderPath;
                    this.watcher.Changed += this.FileSystemChanged;
                    this.watcher.Created += this.FileSystemCreated;
                    this.watcher.Deleted += this.FileSystemDeleted;
                    this.watcher.Renamed += this.FileSystemRenamed;
                    this.watcher.EnableRaisingEvents = true;
                }
            }
            catch (Exception e)
            {
                this.module.LogError(e);
            }
        }

        /// <summary>Stops the watcher.</summary>
        internal void StopWatcher()
        {
            try
            {
                if (this.watcher != null)
                {
                    this.watcher.EnableRaisingEvents = false;
                    this.watcher.Dispose();
                }
            }
            catch (Exception e)
            {
                this.module.LogError(e);
            }
        }

        /// <summary>Files the system renamed.</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RenamedEventArgs" /> instance containing the event data.</param>
        private void FileSystemRenamed(object sender, RenamedEventArgs e)
        {
            // Only renames of tracked paths matter; the entry keeps its value and moves to the new
            // full path as key.
            lock (this.folders)
            {
                if (this.folders.ContainsKey(e.OldFullPath))
                {
                    var val = this.folders[e.OldFullPath];
                    this.folders.Remove(e.OldFullPath);
                    this.folders[e.FullPath] = val;
                    // Watcher events arrive on a worker thread, so the view is refreshed through
                    // the async update rather than the direct one.
                    this.view.UpdateFoldersControlAsync(this.folders);
                }
            }
        }

        /// <summary>Files the system changed.</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">
        /// The <see cref="FileSystemEventArgs" /> instance containing the event data.
        /// </param>
        private void FileSystemChanged(object sender, FileSystemEventArgs e)
        {
            this.FileSystemUpdated(sender, e);
        }

        /// <summary>Files the system created.</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">
        /// The <see cref="FileSystemEventArgs" /> instance containing the event data.
        /// </param>
        private void FileSystemCreated(object sender, FileSystemEventArgs e)
        {
            this.FileSystemUpdated(sender, e);
        }

        /// <summary>Files the system updated.</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="FileSystemEventArgs" /> instance containing the event data.</param>
        private void FileSystemUpdated(object sender, FileSystemEventArgs e)
        {
            var dir = new DirectoryInfo(e.FullPath);
            try
            {
                // A one-level crawl of the changed path adds its entries to the dictionary, and
                // the view refreshes only when the crawl returns true; errors such as a path that
                // no longer exists are ignored.
                lock (this.folders)
                {
                    if (JunctionPoint.CrawlReparsePoints(dir, this.folders, 1))
                    {
                        this.view.UpdateFoldersControlAsync(this.folders);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>File deleted.</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="FileSystemEventArgs" /> instance containing the event data.</param>
        private void FileSystemDeleted(object sender, FileSystemEventArgs e)
        {
            // Deletions of untracked paths are ignored, so ordinary file removals do not refresh
            // the view.
            lock (this.folders)
            {
                if (this.folders.ContainsKey(e.FullPath))
                {
                    this.folders.Remove(e.FullPath);
                    this.view.UpdateFoldersControlAsync(this.folders);
                }
            }
        }

        /// <summary>Hides the main account form.</summary>
        internal void HideMainAccountForm()
        {
            this.module.HideMainAccountForm();
        }

        /// <summary>Forms the disposed.</summary>
        internal void FormDisposed()
        {
            this.StopWatcher();
        }

        /// <summary>
        /// The junction is deleted first; if that throws, the error is logged, the entry stays in
        /// the dictionary and the view is left unchanged.
        /// </summary>
        internal void RemoveFolder(string folder)
        {
            try
            {
                JunctionPoint.Delete(folder);
                lock (this.folders)
                {
                    this.folders.Remove(folder);
                    this.view.UpdateFoldersControl(this.folders);
                }
            }
            catch (Exception e)
            {
                this.module.LogError(e);
            }
        }
    }
}
