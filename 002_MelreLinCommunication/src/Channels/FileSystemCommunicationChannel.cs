using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Context.Interfaces.Communication;
using Context.Interfaces.Data;
using Context.Interfaces.Services;
using MelreLin.Communication.Channels.FileSystem;
using MelreLin.Communication.Channels.FileSystem.LongPath;
using MelreLin.Communication.Channels.FileSystem.Security;
using MelreLin.Communication.Interfaces;

namespace MelreLin.Communication.Channels
{
    /// <summary>
    /// Channel that mirrors a local folder into the drive table. Each row holds the path relative
    /// to the root ('/'-separated, folders ending in '/', the root itself "/") in column 0, a
    /// file's last write time (UTC ticks) and length in ModifiedFieldIndex and SizeFieldIndex
    /// (empty for folders) and the table version at which it last changed in VersionFieldIndex.
    /// Changes are found by rescans and by watchers on the root; what the channel writes itself is
    /// stored in the table at once, so it is not reported back.
    /// </summary>
    internal class FileSystemCommunicationChannel : CommunicationChannelBase, IFileSystemListener
    {
        private readonly string rootFolder;
        private readonly bool hiddenFiles;
        private readonly IFileSystem fileSystem;
        private readonly FileSystemWatchers watchers;
        /// <summary>
        /// Watcher events waiting for ProcessChangeNotification, in arrival order.
        /// </summary>
        private readonly List<Change> changes;
        private bool watching;

        private const string RootFolderSettings = "RootFolder";
        private const string LongPathSettings = "LongPath";
        private const string HiddenFilesSettings = "HiddenFiles";
        private const int ModifiedFieldIndex = 1;
        private const int SizeFieldIndex = 2;
        private const int VersionFieldIndex = 3;

        /// <summary>
        /// One watcher event: a created (Deep), changed or deleted path, or a rename from OldPath.
        /// </summary>
        private class Change
        {
            internal string Path;
            internal string OldPath;
            internal bool Deep;
        }

        public FileSystemCommunicationChannel(IContext context)
            : base(context)
        {
            rootFolder = FileUtils.GetAbsolutePath(Convert.ToString(context[RootFolderSettings]));
            if (string.IsNullOrEmpty(rootFolder))
                throw new ArgumentNullException(RootFolderSettings);

            hiddenFiles = ReadBool(context, HiddenFilesSettings);

            IFileSystem fs;
            if (ReadBool(context, LongPathSettings))
                fs = new LongPathFileSystem();
            else
                fs = new StandardFileSystem();

            ImpersonationContext impersonationContext = null;
            if (!string.IsNullOrEmpty(username))
            {
                impersonationContext = new ImpersonationContext(username, password);
                fs = new ImpersonateFileSystem(fs, impersonationContext);
            }

            fileSystem = fs;
            watchers = new FileSystemWatchers(this, impersonationContext);
            changes = new List<Change>();

            SetCurrentVersion();

            log.LogInfo("FileSystem channel created for: {0}", rootFolder);
        }

        /// <summary>
        /// Absolute path of the synchronized folder.
        /// </summary>
        public string RootFolder
        {
            get { return rootFolder; }
        }

        #region Overrides

        public override string ID
        {
            get { return "FileSystem"; }
        }

        public override string Name
        {
            get { return "File System"; }
        }

        public override string Prefix
        {
            get { return "file://"; }
        }

        public override string Account
        {
            get { return rootFolder; }
        }

        public override string DataSourceName
        {
            get { return "FileSystem.DataSource"; }
        }

        public override string SchemaResourceName
        {
            get { return "MelreLin.Communication.Resources.FileSystemTable.xsd"; }
        }

        protected override int GetVersionFromRow(IDataRow row)
        {
            object version = row[VersionFieldIndex];
            if (version == null || Convert.IsDBNull(version))
                return -100;
            return Convert.ToInt32(version);
        }

        protected override void SetVersionToRow(IDataRow row, int version)
        {
            row[VersionFieldIndex] = version;
        }

        protected override void EmptyItem(IDataRow row)
        {
            row[ModifiedFieldIndex] = string.Empty;
            row[SizeFieldIndex] = string.Empty;
        }

        /// <summary>
        /// Connected while the root folder exists. The watcher on the root is started on the first
        /// success and dropped when the root is gone, so a root that comes back is watched again.
        /// </summary>
        protected override bool Connect(bool force)
        {
            lock (watchers.SyncRoot)
            {
                if (!fileSystem.DirectoryExists(rootFolder))
                {
                    log.LogError("Root folder does not exist: {0}", rootFolder);
                    if (watching)
                    {
                        watchers.Clear();
                        watching = false;
                    }
                    return false;
                }

                if (!watching && !disposed)
                {
                    watchers.Add(rootFolder);
                    watchers.EnableRaisingEvents();
                    watching = true;
                }
                return true;
            }
        }

        protected override bool EnsureConnected()
        {
            return true;
        }

        protected override MessageAttachment ReceiveFile(string addressStr)
        {
            string fullPath = GetFullPath(addressStr);
            if (!fileSystem.FileExists(fullPath))
                return null;

            IFileSystemInfo info = fileSystem.GetFileSystemInfo(fullPath);
            MessageAttachment attach = new MessageAttachment();
            attach.FileName = info.Name;
            attach.Created = info.CreationTime;
            attach.Modified = info.LastWriteTime;
            attach.Content = fileSystem.GetFileCopy(fullPath, Cancel);
            return attach;
        }

        /// <summary>
        /// Walks the whole root. With data present the version is raised first, so rows the walk
        /// does not meet stay below it and GetNewMessages reports them as deleted; a walk that fails
        /// or is stopped sets populateError, which keeps those rows.
        /// </summary>
        protected override bool PopulateDriveTable()
        {
            if (listening != 1 || disposed)
                return false;

            if (!Connect(false))
            {
                if (listening == 1)
                    waitHandle.WaitOne(checkInterval, false);
                return false;
            }

            lock (lockSync)
            {
                try
                {
                    if (HasData)
                        tableVersion++;

                    CreateOrUpdateRoot();
                    PopulateFolder(fileSystem.GetFileSystemInfo(rootFolder), string.Empty);

                    started = true;
                    populateError = false;
                    return true;
                }
                catch (Exception ex)
                {
                    populateError = true;
                    OnError(new CommunicationErrorEventArgs(ex));
                    log.LogError("Error in PopulateDriveTable: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace);
                    return false;
                }
            }
        }

        /// <summary>
        /// Applies the watcher events queued since the last call, in order; each brings the rows
        /// of its path in line with the disk. Events left when listening stops are dropped, as the
        /// next rescan finds their changes.
        /// </summary>
        protected override void ProcessChangeNotification()
        {
            List<Change> batch;
            lock (changes)
            {
                batch = new List<Change>(changes);
                changes.Clear();
            }

            lock (lockSync)
            {
                foreach (Change change in batch)
                {
                    if (listening != 1 || disposed)
                        return;

                    try
                    {
                        ProcessChange(change);
                    }
                    catch (Exception ex)
                    {
                        log.LogError("Error in ProcessChangeNotification '{0}': {1}:{2}, StackTrace: {3}", change.Path, ex.GetType().Name, ex.Message, ex.StackTrace);
                    }
                }
            }
        }

        #endregion

        public override void Dispose()
        {
            base.Dispose();
            lock (watchers.SyncRoot)
            {
                watchers.Clear();
                watching = false;
            }
        }

        #region IFileSystemListener

        public void FileSystemChanged(object sender, FileSystemEventArgs e)
        {
            Notify(new Change { Path = e.FullPath });
        }

        public void FileSystemCreated(object sender, FileSystemEventArgs e)
        {
            // A new folder may arrive with content whose own events came before it was watched.
            Notify(new Change { Path = e.FullPath, Deep = true });
        }

        public void FileSystemDeleted(object sender, FileSystemEventArgs e)
        {
            Notify(new Change { Path = e.FullPath });
        }

        public void FileSystemRenamed(object sender, RenamedEventArgs e)
        {
            Notify(new Change { Path = e.FullPath, OldPath = e.OldFullPath });
        }

        private void Notify(Change change)
        {
            lock (changes)
            {
                changes.Add(change);
            }

            AutoResetEvent handle = waitHandle;
            if (handle != null && !disposed)
                handle.Set();
        }

        #endregion

        /// <summary>
        /// Path relative to the root with '/' separators and no trailing '/'; empty for the root
        /// itself and null for a path outside it. The comparison ignores case.
        /// </summary>
        public string GetRelativePath(string absolutePath)
        {
            if (string.IsNullOrEmpty(absolutePath))
                return null;

            string root = rootFolder.TrimEnd(Path.DirectorySeparatorChar);
            string path = absolutePath.TrimEnd(Path.DirectorySeparatorChar);
            if (string.Compare(path, root, StringComparison.OrdinalIgnoreCase) == 0)
                return string.Empty;
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return null;
            return path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, MessageAddress.PathSeparator);
        }

        private string GetFullPath(string path)
        {
            path = path.Trim(MessageAddress.PathSeparator);
            if (path.Length == 0)
                return rootFolder;
            return rootFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + path.Replace(MessageAddress.PathSeparator, Path.DirectorySeparatorChar);
        }

        private static bool ReadBool(IContext context, string key)
        {
            bool value;
            return bool.TryParse(Convert.ToString(context[key]), out value) && value;
        }

        /// <summary>
        /// Hidden items, with everything in hidden folders, are left out unless HiddenFiles is set.
        /// </summary>
        private bool IsExcluded(IFileSystemInfo info)
        {
            return !hiddenFiles && (info.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
        }

        /// <summary>
        /// Stops a file copy once the channel is disposed.
        /// </summary>
        private void Cancel(long position)
        {
            if (disposed)
                throw new InvalidOperationException("Object disposed. Copy operation cancelled.");
        }

        #region Change monitoring

        private void PopulateFolder(IFileSystemInfo folder, string folderPath)
        {
            foreach (IFileSystemInfo item in folder.GetFileSystemInfos())
            {
                if (listening != 1 || disposed)
                    throw new Exception("PopulateDriveTable Aborted");

                if (IsExcluded(item))
                    continue;

                if (item.IsDirectory)
                {
                    string path = folderPath + item.Name + MessageAddress.PathSeparator;
                    CheckItem(path, item);
                    PopulateFolder(item, path);
                }
                else
                    CheckItem(folderPath + item.Name, item);
            }
        }

        /// <summary>
        /// Adds or refreshes the row for path from the item on disk. A new row, or a file whose time
        /// or length differs, goes one above tableVersion and is reported; any other row is only
        /// raised to tableVersion, which marks it as seen by a rescan and leaves a pending version
        /// as it is.
        /// </summary>
        private void CheckItem(string path, IFileSystemInfo info)
        {
            lock (lockDriveTable)
            {
                int version = tableVersion;
                string modified = string.Empty;
                string size = string.Empty;
                if (!info.IsDirectory)
                {
                    modified = info.LastWriteTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
                    size = info.Length.ToString(CultureInfo.InvariantCulture);
                }

                IDataRow row = driveTable.Find(path);
                if (row == null)
                {
                    row = driveTable.Create(path);
                    row[PathFieldIndex] = path;
                    version += 1;
                }
                else if (Convert.ToString(row[ModifiedFieldIndex]) != modified || Convert.ToString(row[SizeFieldIndex]) != size)
                    version += 1;
                else if (version <= GetVersionFromRow(row))
                    return;

                if (version > GetVersionFromRow(row))
                    row[VersionFieldIndex] = version;
                row[ModifiedFieldIndex] = modified;
                row[SizeFieldIndex] = size;
                driveTable.Update(path, row);
            }
        }

        /// <summary>
        /// Writes the item as it is on disk at tableVersion, so it is not reported as a change;
        /// used after the channel's own writes. Excluded items get no row.
        /// </summary>
        private void StoreItem(string path, IFileSystemInfo info)
        {
            if (IsExcluded(info))
                return;

            lock (lockDriveTable)
            {
                CheckItem(path, info);
                IDataRow row = driveTable.Find(path);
                SetVersionToRow(row, tableVersion);
                driveTable.Update(path, row);
            }
        }

        /// <summary>
        /// Sets the row of path, and for a folder every row under it, below tableVersion, so
        /// GetNewMessages reports them as deleted and removes them.
        /// </summary>
        private void MarkDeleted(string path)
        {
            lock (lockDriveTable)
            {
                if (driveTable.Find(path) == null)
                    return;

                var rows = new List<IDataRow>();
                foreach (IDataRow row in driveTable)
                {
                    string rowPath = Convert.ToString(row[PathFieldIndex]);
                    if (rowPath == path || (path.EndsWith(MessageAddress.PathSeparator.ToString()) && rowPath.StartsWith(path)))
                        rows.Add(row);
                }

                foreach (IDataRow row in rows)
                {
                    SetVersionToRow(row, tableVersion - 1);
                    driveTable.Update(row);
                }
            }
        }

        private void ProcessChange(Change change)
        {
            string path = GetRelativePath(change.Path);
            if (change.OldPath != null)
            {
                string oldPath = GetRelativePath(change.OldPath);
                if (!string.IsNullOrEmpty(oldPath) && !string.IsNullOrEmpty(path) && RenameItem(oldPath, path))
                    return;
                if (!string.IsNullOrEmpty(oldPath))
                    CheckPath(oldPath, false);
                change.Deep = true;
            }

            if (!string.IsNullOrEmpty(path))
                CheckPath(path, change.Deep);
        }

        /// <summary>
        /// Brings the rows of one path in line with the disk. An item counts only while its parent
        /// folder has a row; deep also walks a folder's content.
        /// </summary>
        private void CheckPath(string path, bool deep)
        {
            string folderPath = path + MessageAddress.PathSeparator;
            IFileSystemInfo info = fileSystem.GetFileSystemInfo(GetFullPath(path));
            if (!info.Exists || IsExcluded(info) || !ParentExists(path))
            {
                MarkDeleted(path);
                MarkDeleted(folderPath);
            }
            else if (info.IsDirectory)
            {
                MarkDeleted(path);
                CheckItem(folderPath, info);
                if (deep)
                    PopulateFolder(info, folderPath);
            }
            else
            {
                MarkDeleted(folderPath);
                CheckItem(path, info);
            }
        }

        private bool ParentExists(string path)
        {
            string parent = MessageAddress.GetFolderName(path);
            if (parent.Length == 0)
                parent = MessageAddress.PathSeparator.ToString();
            lock (lockDriveTable)
            {
                return driveTable.Find(parent) != null;
            }
        }

        /// <summary>
        /// Moves the rows of a renamed item that the table knows to its new path and reports the
        /// rename, or the move when only the parent folder changed. An item whose row is still
        /// pending is reported under its new path only. Returns false when the rename has to be
        /// handled as a delete and a create, as for a move that also changes the name.
        /// </summary>
        private bool RenameItem(string oldPath, string path)
        {
            bool sameFolder = MessageAddress.GetFolderName(oldPath) == MessageAddress.GetFolderName(path);
            if (!sameFolder && MessageAddress.GetFileName(oldPath) != MessageAddress.GetFileName(path))
                return false;

            IFileSystemInfo info = fileSystem.GetFileSystemInfo(GetFullPath(path));
            if (!info.Exists || IsExcluded(info) || !ParentExists(path))
                return false;

            if (info.IsDirectory)
            {
                oldPath += MessageAddress.PathSeparator;
                path += MessageAddress.PathSeparator;
            }

            lock (lockDriveTable)
            {
                IDataRow row = driveTable.Find(oldPath);
                if (row == null || driveTable.Find(path) != null)
                    return false;

                bool reported = GetVersionFromRow(row) <= tableVersion;
                RenamePathRows(oldPath, path);
                if (reported)
                    renamed.Add(new MessageAddress(oldPath, path, sameFolder ? "Rename" : "Move").ToString());

                CheckItem(path, info);
            }

            return true;
        }

        /// <summary>
        /// Moves the row of oldPath, and for a folder every row under it, to the matching path
        /// under path, replacing rows already there. Callers hold lockDriveTable.
        /// </summary>
        private void RenamePathRows(string oldPath, string path)
        {
            bool folder = oldPath.EndsWith(MessageAddress.PathSeparator.ToString());
            var rows = new List<IDataRow>();
            foreach (IDataRow row in driveTable)
            {
                string rowPath = Convert.ToString(row[PathFieldIndex]);
                if (rowPath == oldPath || (folder && rowPath.StartsWith(oldPath)))
                    rows.Add(row);
            }

            foreach (IDataRow row in rows)
            {
                string newPath = path + Convert.ToString(row[PathFieldIndex]).Substring(oldPath.Length);
                IDataRow row0 = driveTable.Find(newPath);
                if (row0 != null)
                    driveTable.Delete(row0);
                row[PathFieldIndex] = newPath;
                driveTable.Update(newPath, row);
            }
        }

        #endregion

        #region Sending

        /// <summary>
        /// Dispatches by command; an empty command or "Copy" writes the message's files into the
        /// target folder, or creates the folder when there are none. Returns false for a foreign
        /// prefix, an unknown command or any error, and logs the error instead of throwing.
        /// </summary>
        public override bool Send(object source, string addressStr)
        {
            if (!addressStr.StartsWith(Prefix, StringComparison.InvariantCultureIgnoreCase))
                return false;

            SimpleMessage message = SimpleMessage.ToSimpleMessage(source);
            MessageAddress ma = new MessageAddress(addressStr);
            message.To = ma.ResourceAddress;

            try
            {
                lock (lockSync)
                {
                    // Without the root, writes would create it and the next scan would take the
                    // empty root as everything deleted.
                    if (!fileSystem.DirectoryExists(rootFolder))
                        throw new DirectoryNotFoundException(string.Format("Root folder does not exist: {0}", rootFolder));

                    if (string.IsNullOrEmpty(message.Command) || string.Compare(message.Command, "Copy") == 0)
                        SendToFolder(message);
                    else if (string.Compare(message.Command, "Rename") == 0)
                        MoveItem(ma.ResourceAddress, ma.NewResourceAddress);
                    else if (string.Compare(message.Command, "Move") == 0)
                        MoveItem(ma.ResourceAddress, ma.NewName);
                    else if (string.Compare(message.Command, "Delete") == 0)
                        DeleteItem(message.To);
                    else
                        return false;
                }
                return true;
            }
            catch (Exception e)
            {
                log.LogError("Error in Send: {0}:{1}, StackTrace: {2}", e.GetType().Name, e.Message, e.StackTrace);
                return false;
            }
        }

        private void SendToFolder(SimpleMessage message)
        {
            string folder = MessageAddress.GetFolderName(message.To);
            EnsureFolder(folder);

            foreach (MessageAttachment attach in message.Attachments)
            {
                string path = folder + attach.FileName;
                string fullPath = GetFullPath(path);
                using (Stream content = GetContentStream(attach))
                {
                    fileSystem.WriteFile(fullPath, content, Cancel);
                }

                // A file that is gone after the write was not written.
                if (!fileSystem.FileExists(fullPath))
                    throw new IOException(string.Format("Can't write file: {0}", fullPath));

                if (attach.Modified != default(DateTime))
                    fileSystem.GetFileSystemInfo(fullPath).LastWriteTime = attach.Modified;

                StoreItem(path, fileSystem.GetFileSystemInfo(fullPath));
            }
        }

        /// <summary>
        /// Priority is Content, then Data, then Body encoded with the system default code page;
        /// with none set the file is written empty.
        /// </summary>
        private Stream GetContentStream(MessageAttachment attach)
        {
            if (attach.Content != null)
                return attach.Content;
            if (attach.Data != null)
                return new MemoryStream(attach.Data);
            if (attach.Body != null)
                return new MemoryStream(Encoding.Default.GetBytes(attach.Body));
            return new MemoryStream();
        }

        /// <summary>
        /// Creates a folder path ending in '/' and its missing parents, and stores a row for each
        /// level, so none of them is reported back.
        /// </summary>
        private void EnsureFolder(string folder)
        {
            if (folder.Length == 0)
                return;

            fileSystem.CreateDirectory(GetFullPath(folder));

            int i = 0;
            while ((i = folder.IndexOf(MessageAddress.PathSeparator, i) + 1) > 0)
            {
                string path = folder.Substring(0, i);
                StoreItem(path, fileSystem.GetFileSystemInfo(GetFullPath(path)));
            }
        }

        /// <summary>
        /// Renames or moves an item on disk and its rows; a missing source is left alone.
        /// </summary>
        private void MoveItem(string oldPath, string path)
        {
            string oldFullPath = GetFullPath(oldPath);
            if (!fileSystem.DirectoryExists(oldFullPath) && !fileSystem.FileExists(oldFullPath))
                return;

            EnsureFolder(MessageAddress.GetParentFolderName(path));
            fileSystem.Move(oldFullPath, GetFullPath(path));

            lock (lockDriveTable)
            {
                RenamePathRows(oldPath, path);
            }
        }

        /// <summary>
        /// Deletes an item and its rows. A folder that still holds items is moved to a temp folder
        /// instead; hidden files that are not synchronized do not keep it.
        /// </summary>
        private void DeleteItem(string path)
        {
            string fullPath = GetFullPath(path);
            if (fileSystem.DirectoryExists(fullPath) || fileSystem.FileExists(fullPath))
                fileSystem.DeleteOrMoveToTemp(fullPath, !hiddenFiles);

            if (path.EndsWith(MessageAddress.PathSeparator.ToString()))
                DeletePathRows(path);
            else
                DeletePathRow(path);
        }

        #endregion
    }
}
