/*
 * Keeps a local drive table of the cloud account's folder tree in step with the server, and
 * carries out copy, rename, move, delete and download requests through SkyDriveClient.
 * PopulateDriveTable lists the root, then fans out over thread-pool work items, one per folder.
 * Each item is written as a serialized row, and its version is raised when its dates change. A
 * folder row is marked complete only after every folder below it has finished. Send dispatches
 * commands; each one calls the client and then rewrites the affected rows under lockSync and
 * lockDriveTable. Renames are recorded in oldNames so that a scan in flight can map old paths to
 * new ones, and path segments are rewritten between external and internal forms on the way in and
 * out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using Context.Interfaces.Communication;
using Context.Interfaces.Data;
using Context.Interfaces.Services;
using MelreLin.Communication.Net;
using MelreLin.Communication.SkyDrive.Client;

namespace MelreLin.Communication.Channels
{
    /// <summary>
    /// A channel over one account. It is not thread-confined: scan work items, Send calls and
    /// download calls run concurrently and share driveTable, so every table read or write here goes
    /// through lockDriveTable.
    /// </summary>
    internal class SkyDriveCommunicationChannel : CommunicationChannelBase
    {
        private readonly SkyDriveClient skyDriveClient;
        /// <summary>
        /// Maps an old internal path to its new internal path for each rename or move made through
        /// this channel. It is cleared under lockDriveTable at the start of every full scan, and
        /// IsOldName reads it while rows are checked.
        /// </summary>
        private readonly Hashtable oldNames;
        /// <summary>
        /// Serializes Connect, so that a forced session reset and a login never overlap.
        /// </summary>
        private readonly object lockConnect;
        /// <summary>
        /// Held around root and folder listings that the scan starts. Entering and leaving it with
        /// no body waits for a root listing that is in progress.
        /// </summary>
        private readonly object lockListFolder;
        private readonly string state;
        private readonly string apppassword;
        /// <summary>
        /// Once set by a failed Connect, every later Connect returns false without calling the
        /// client, for the life of this instance.
        /// </summary>
        private bool blockConnect;
        /// <summary>
        /// Counts populate work items that are queued or running. The root work item counts too.
        /// PopulateWait polls this value, and PopulateDriveTableAsync compares it with
        /// MaxPopulateThreads.
        /// </summary>
        private int populateThreadCount;
        /// <summary>
        /// Holds the exception from the last populate work item that failed, replaced through
        /// Interlocked. It is cleared at the start of each full scan and checked after the wait.
        /// </summary>
        private Exception populateException;

        private const string StateSettings = "State";
        private const string AppPasswordSettings = "AppPassword";
        /// <summary>
        /// Equals 10 GiB, 10,737,418,240 bytes; UploadFileToSkyDrive rejects larger streams before
        /// sending.
        /// </summary>
        private const long Limit10GB = 1024L * 1024L * 1024L * 10L;
        private const int BitsFileSize = 50 * 1000 * 1000;
        /// <summary>
        /// Age window, in minutes, used by the media-date rule in CheckWebFolderItemInfo.
        /// </summary>
        private const int MediaScanTimeInMinutes = 20;
        /// <summary>
        /// Once more than this many populate work items are counted, further folders are scanned
        /// inline on the calling thread instead of being queued.
        /// </summary>
        private const int MaxPopulateThreads = 10;
        /// <summary>
        /// Number of attempts ListSubWebFolderItems makes when the message keeps containing "500".
        /// </summary>
        private const int ListSubWebFolderItemsRetryCount = 3;
        /// <summary>
        /// Column of the row that holds the serialized WebFolderItemInfo text.
        /// </summary>
        private const int ItemFieldIndex = 1;
        /// <summary>
        /// Column of the row that holds the integer version compared with tableVersion.
        /// </summary>
        private const int VersionFieldIndex = 2;
        /// <summary>
        /// Seconds PopulateWait sleeps, indexed by the work item count minus one and capped at the
        /// last entry. For example, 3 work items give index 2, so the wait is 7 seconds; 12 work
        /// items give the last entry, 30 seconds.
        /// </summary>
        private static int[] populateThreadMap = { 5, 5, 7, 10, 15, 20, 30 };

        /// <summary>
        /// The base constructor supplies username, password and log. An empty username or password
        /// fails at once with ArgumentNullException. The State and AppPassword settings are decoded
        /// and kept for every later Connect.
        /// </summary>
        public SkyDriveCommunicationChannel(IContext context)
            : base(context)
        {
            if (string.IsNullOrEmpty(username))
                throw new ArgumentNullException("username");
            if (string.IsNullOrEmpty(password))
                throw new ArgumentNullException("password");

            state = CryptographyHelpers.Decode(Convert.ToString(context[StateSettings]));
            apppassword = CryptographyHelpers.Decode(Convert.ToString(context[AppPasswordSettings]));

            skyDriveClient = new SkyDriveClient();
            // Upload progress events from the client are forwarded as channel progress events, so
            // a Cancel set by a progress listener can stop an upload.
            skyDriveClient.UploadWebFileProgress += UploadWebFileProgress;
            skyDriveClient.Log = log;
            oldNames = new Hashtable();
            lockConnect = new object();
            lockListFolder = new object();

            SetCurrentVersion();

            log.LogInfo("SkyDrive channel created for: {0}", username);
        }

        public string UserName
        {
            get { return username; }
        }

        #region Overrides

        public override string ID
        {
            get { return "SkyDrive"; }
        }

        public override string Name
        {
            get { return "OneDrive"; }
        }

        public override string Prefix
        {
            get { return "skydrive://"; }
        }

        public override string Account
        {
            get { return username; }
        }

        public override string DataSourceName
        {
            get { return "SkyDrive.DataSource"; }
        }

        public override string SchemaResourceName
        {
            get { return "MelreLin.Communication.Resources.SkyDriveTable.xsd"; }
        }

        #region Overrided Protected Methods

        /// <summary>
        /// A DBNull version is reported as -100 instead of throwing. Any other value goes through
        /// Convert.ToInt32.
        /// </summary>
        protected override int GetVersionFromRow(IDataRow row)
        {
            object version = row[VersionFieldIndex];
            if (Convert.IsDBNull(version))
                return -100;
            return Convert.ToInt32(version);
        }

        protected override void SetVersionToRow(IDataRow row, int version)
        {
            row[VersionFieldIndex] = version;
        }

        /// <summary>
        /// After Dispose, the upload is cancelled without raising an event. Otherwise a "Uploading"
        /// progress event is raised, and its Cancel flag is copied back to the client's event
        /// arguments.
        /// </summary>
        private void UploadWebFileProgress(object sender, UploadWebFileProgressEventArgs e)
        {
            if (disposed)
            {
                e.Cancel = true;
                return;
            }

            ProgressEventArgs args = new ProgressEventArgs(e.FileName, e.Address, e.BytesSent, e.TotalBytesToSend, "Uploading");
            OnProgress(args);
            e.Cancel = args.Cancel;
        }

        #endregion

        /// <summary>
        /// Returns true whenever the client call does not throw; the client's boolean result only
        /// decides whether the login is logged. With force set, the client session is reset first,
        /// so the login starts fresh.
        /// </summary>
        protected override bool Connect(bool force)
        {
            lock (lockConnect)
            {
                if (blockConnect)
                    return false;
                try
                {
                    if (force)
                        skyDriveClient.ResetSession();
                    if(skyDriveClient.Connect(username, password, state, apppassword))
                        log.LogInfo("Logged in as user: {0}", username);
                    return true;
                }
                catch (Exception e)
                {
                    log.LogError("Error in Connect (force = {0}): {1}:{2}, StackTrace: {3}", force, e.GetType().Name, e.Message, e.StackTrace);

                    // An exception message containing "3001" sets blockConnect, so every later
                    // call returns false straight away.
                    if(e.Message.Contains("3001"))
                        blockConnect = true;
                }
                return false;
            }
        }

        /// <summary>
        /// Probes the session by listing the root. Any exception counts as disconnected, and the
        /// exception is discarded.
        /// </summary>
        protected override bool EnsureConnected()
        {
            try
            {
                skyDriveClient.ListRootWebFolderItems();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up the stored row for the internal form of the address and downloads it as a file.
        /// A missing row is logged and yields null. The cast assumes that the row holds a file
        /// item.
        /// </summary>
        protected override MessageAttachment ReceiveFile(string addressStr)
        {
            WebFolderItemInfo fileInfo = GetWebFolderItemInfo(GetInternalAddress(addressStr));
            if (fileInfo == null)
            {
                log.LogError("Error in ReceiveFile: can't get item from address '{0}'", addressStr);
                return null;
            }
            return DownloadFile((WebFileInfo)fileInfo, addressStr);
        }

        /// <summary>
        /// Runs one full scan. It returns false when not listening, when Connect fails, when an
        /// earlier scan is still running, when the wait is cut short, or when any work item failed.
        /// It returns true only after every populate work item has finished without error.
        /// </summary>
        protected override bool PopulateDriveTable()
        {
            if (listening != 1 || disposed)
                return false;

            if (!Connect(false))
            {
                // After a failed login, this pauses for up to checkInterval, or until waitHandle
                // is signalled, before returning, so the caller's loop does not retry at once.
                if (listening == 1)
                    waitHandle.WaitOne(checkInterval, false);
                return false;
            }

            if (populateThreadCount > 0)
            {
                PopulateWait(TimeSpan.FromMilliseconds(checkInterval));
                return false;
            }

            // With existing data, tableVersion is raised before the scan. Rows that this scan
            // finds changed get a version above their old one, and rows that are found unchanged
            // are stamped with the new tableVersion.
            if (HasData)
                Interlocked.Increment(ref tableVersion);

            Interlocked.Exchange(ref populateException, null);

            try
            {
                if (listening != 1 || disposed)
                    return false;

                CreateOrUpdateRoot();

                lock (lockDriveTable)
                {
                    // Renames from before this scan have already been written into the rows, so
                    // only renames made during this scan need to be mapped.
                    oldNames.Clear();
                }

                WebFolderItemInfo[] rootItems;

                lock (lockListFolder)
                {
                    // A fresh or previously complete table is rebuilt from a root listing. A table
                    // that was partly filled resumes from its incomplete rows instead.
                    if (HasData || IsEmptyData)
                    {
                        rootItems = skyDriveClient.ListRootWebFolderItems();
                        bool onlyPublicItems = HasOnlyPublicItems(rootItems);
                        // On a first fill, every root item is stored at once as incomplete. If the
                        // scan is interrupted, the next scan then takes the else branch and
                        // resumes from these rows.
                        if (!HasData && !onlyPublicItems)
                        {
                            foreach (var i in rootItems)
                            {
                                string name = GetInternalAddress(i.Name);
                                string path = name;
                                if (i.IsFolder)
                                    path += MessageAddress.PathSeparator;
                                i.Complete = false;
                                CheckWebFolderItemInfo(path, i, true, false);
                            }
                        }
                        // A root listing that is empty, or only public, while the table already
                        // holds data, is treated as a bad session. The session is reset and the
                        // scan fails, so that rows are not marked changed or removed on the
                        // strength of it.
                        if (HasData)
                        {
                            if (rootItems.Length == 0)
                            {
                                Connect(true);
                                throw new Exception("ListRootWebFolderItems returned no items.");
                            }
                            if (onlyPublicItems)
                            {
                                Connect(true);
                                throw new Exception("ListRootWebFolderItems returned only public items.");
                            }
                        }
                    }
                    else
                    {
                        rootItems = GetNonCompletedItems();
                        log.LogInfo("{0} NonCompleted items found.", rootItems.Length);
                    }
                }

                PopulateDriveTableAsync(rootItems);

                // With existing data, this waits without a time limit until the work items finish
                // or listening stops. On a first fill it waits at most checkInterval and returns
                // false if work is still running, so a later call can continue the wait.
                if (!PopulateWait(HasData ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(checkInterval)))
                    return false;

                if (populateException != null)
                {
                    populateError = true;
                    OnError(new CommunicationErrorEventArgs(populateException));
                    return false;
                }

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

        /// <summary>
        /// While the first fill is still running on more than one work item, callers are held back
        /// for up to checkInterval.
        /// </summary>
        protected override void CheckPopulateInProcess()
        {
            if (!HasData && populateThreadCount > 1)
                PopulateWait(TimeSpan.FromMilliseconds(checkInterval));
        }

        /// <summary>
        /// Polls populateThreadCount and sleeps in steps taken from populateThreadMap. A signalled
        /// waitHandle wakes the loop early, and that time is not added to waited. It returns true
        /// only when the count reaches zero and, after a further 100 ms, is still zero while
        /// listening continues. Timeout, a stop or dispose returns false.
        /// </summary>
        private bool PopulateWait(TimeSpan waitTo)
        {
            TimeSpan waited = new TimeSpan(0);
            while (waited < waitTo)
            {
                if (listening != 1 || disposed)
                    return false;

                int count = populateThreadCount;
                if (count <= 0)
                {
                    // The short pause lets a work item that was queued just as the count reached
                    // zero increment it before the result is trusted.
                    Thread.Sleep(100);

                    if (listening != 1 || disposed || populateThreadCount > 0)
                        return false;

                    return true;
                }

                count--;
                int waitSeconds;

                if (count >= populateThreadMap.Length)
                    waitSeconds = populateThreadMap[populateThreadMap.Length - 1];
                else
                    waitSeconds = populateThreadMap[count];

                if (waitHandle == null)
                {
                    Thread.Sleep(waitSeconds * 1000);
                    waited += TimeSpan.FromSeconds(waitSeconds);
                }
                else if (!waitHandle.WaitOne(waitSeconds * 1000, false))
                {
                    waited += TimeSpan.FromSeconds(waitSeconds);
                }
            }

            return false;
        }

        /// <summary>
        /// Collects only the topmost incomplete items. An item below a folder already in the list
        /// is skipped, and items already in the list that lie below a new folder are dropped. For
        /// example, rows for "A/B" and "A" both reduce to just "A", whichever order the rows come
        /// in.
        /// </summary>
        private WebFolderItemInfo[] GetNonCompletedItems()
        {
            List<WebFolderItemInfo> nonCompletedItems = new List<WebFolderItemInfo>();

            lock (lockDriveTable)
            {
                foreach (IDataRow r in driveTable)
                {
                    WebFolderItemInfo item = DeserializeItem(r[ItemFieldIndex]);
                    if (item != null)
                    {
                        if (!item.Complete && item.Path != null)
                        {
                            // The path is normalized to end in exactly one separator, so that "A"
                            // does not match "AB/" as a prefix.
                            string folder = item.Path.TrimEnd(MessageAddress.PathSeparator) + MessageAddress.PathSeparator;
                            nonCompletedItems.RemoveAll(x => (x.Path + MessageAddress.PathSeparator).StartsWith(folder));
                            if (nonCompletedItems.Find(x => (item.Path + MessageAddress.PathSeparator).StartsWith(x.Path.TrimEnd(MessageAddress.PathSeparator) + MessageAddress.PathSeparator)) == null)
                                nonCompletedItems.Add(item);
                        }
                    }
                }
            }

            return nonCompletedItems.ToArray();
        }

        /// <summary>
        /// An empty array counts as only public. PopulateDriveTable checks for an empty root
        /// listing first, so that case is reported by its own message.
        /// </summary>
        private bool HasOnlyPublicItems(WebFolderItemInfo[] items)
        {
            foreach (WebFolderItemInfo item in items)
            {
                if (item.ShareType != WebFolderItemShareType.Public)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// If both values are present, they must be equal. If either is missing, the result is true
        /// when compareNulls is false; when it is true, both must be missing. For example, (null,
        /// t) gives true with compareNulls false and false with it true.
        /// </summary>
        private bool CompareDates(DateTime? date1, DateTime? date2, bool compareNulls)
        {
            if(date1.HasValue && date2.HasValue)
                return date1.Value == date2.Value;
            return !compareNulls || (date1.HasValue == date2.HasValue);
        }

        /// <summary>
        /// Lists a single folder on demand, given its external path. For the root it does no
        /// listing; it only waits until lockListFolder is free. For a folder that is already
        /// complete it does nothing, because the scan has stored its children.
        /// </summary>
        protected override void PopulateDriveTable(string parentPath)
        {
            if (parentPath != null)
                parentPath = parentPath.TrimStart(MessageAddress.PathSeparator);

            WebFolderItemInfo item;
            if (string.IsNullOrEmpty(parentPath))
            {
                lock (lockListFolder)
                {
                }
                return;
            }
            else
            {
                item = GetWebFolderItemInfo(GetInternalAddress(parentPath));
                if (item == null || !item.IsFolder)
                    return;
            }

            if (!item.Complete)
            {
                WebFolderItemInfo[] items;
                lock (lockListFolder)
                {
                    items = skyDriveClient.ListSubWebFolderItems((WebFolderInfo)item);
                }

                // Folder items are stored as incomplete, so a later scan or call lists them again.
                // Renames are searched only when the table already holds data and the item's added
                // and modified dates differ.
                if (items == null || items.Length == 0)
                    return;

                foreach (var i in items)
                {
                    string name = GetInternalAddress(i.Name);
                    string path = parentPath + name;
                    if (i.IsFolder)
                        path += MessageAddress.PathSeparator;
                    bool searchRenamed = HasData && !CompareDates(i.DateAdded, i.DateModified, true);
                    i.Complete = false;
                    CheckWebFolderItemInfo(path, i, true, searchRenamed);
                }
            }
        }

        /// <summary>
        /// Processes one listing on the current work item. A folder that is already complete and
        /// has the same modified date is skipped; with existing data, its subtree is stamped as
        /// unchanged. Any other folder is queued for its own listing. Files are stored at once as
        /// complete. A stop or dispose throws, which aborts the work item.
        /// </summary>
        private void PopulateDriveTable(WebFolderItemInfo[] items, PopulateFolderInfo parent)
        {
            if (listening != 1 || disposed)
                throw new Exception("PopulateDriveTable Aborted");

            foreach (WebFolderItemInfo i in items)
            {
                if (listening != 1 || disposed)
                    throw new Exception("PopulateDriveTable Aborted");

                if (i.IsFolder)
                {
                    string path = GetInternalAddress(i.Path.TrimStart(MessageAddress.PathSeparator) + MessageAddress.PathSeparator);
                    WebFolderItemInfo folder = GetWebFolderItemInfo(path);
                    // A stored modified date of null never matches here, because compareNulls is
                    // true, so a folder whose date was cleared by an upload or move is always
                    // listed again.
                    if (folder != null && folder.Complete && CompareDates(folder.DateModified, i.DateModified, true))
                    {
                        if (hasData)
                            MarkPathRowsUnchanged(path);
                    }
                    else
                        PopulateDriveTableAsync(path, (WebFolderInfo)i, parent);
                }
                else
                {
                    string path = GetInternalAddress(i.Path.TrimStart(MessageAddress.PathSeparator));
                    bool searchRenamed = HasData && !CompareDates(i.DateAdded, i.DateModified, true);
                    i.Complete = true;
                    CheckWebFolderItemInfo(path, i, true, searchRenamed);
                }
            }
        }

        /// <summary>
        /// A node in the scan's folder tree. Count is the number of folders in this node's subtree,
        /// including itself, that have not yet finished their own listing. Increment and Decrement
        /// are applied to every ancestor, so a node reaches zero only when its whole subtree is
        /// listed.
        /// </summary>
        internal class PopulateFolderInfo
        {
            internal PopulateFolderInfo Parent;
            internal WebFolderInfo Folder;
            internal IDataRow Row;
            internal int Count;

            public void Increment()
            {
                Interlocked.Increment(ref Count);
                if (Parent != null)
                    Parent.Increment();
            }

            public void Decrement()
            {
                Interlocked.Decrement(ref Count);
                if (Parent != null)
                    Parent.Decrement();
            }
        }

        /// <summary>
        /// Lists a folder, stores its row as incomplete, then handles its children. Subfolders are
        /// queued with this node as their parent. When the node's count drops to zero, the
        /// completion walk goes up through the ancestors while each of them also reaches zero. For
        /// example, for A containing B: A starts at 1, B's creation makes it 2, A finishing makes
        /// it 1, and B finishing brings both to 0.
        /// </summary>
        private void PopulateDriveTable(string path, PopulateFolderInfo node)
        {
            WebFolderInfo folder = node.Folder;
            WebFolderItemInfo[] subItems = ListSubWebFolderItems(folder);

            // An empty folder is never searched for as a rename, because there is nothing whose
            // paths would need moving.
            bool searchRenamed = HasData && subItems.Length > 0 && !CompareDates(folder.DateAdded, folder.DateModified, true);

            folder.Complete = false;
            node.Row = CheckWebFolderItemInfo(path, folder, false, searchRenamed);

            PopulateDriveTable(subItems, node);

            node.Decrement();
            // The walk stops as soon as any work item has failed, so no folder is marked complete
            // after an error. Those rows then stay incomplete for GetNonCompletedItems to resume.
            while (populateException == null && node != null && node.Count == 0 && listening == 1 && !disposed)
            {
                PopulateDriveTableComplete(node.Folder, node.Row);
                node = node.Parent;
            }
        }

        /// <summary>
        /// The count is raised before queuing, so PopulateWait cannot see zero between queuing and
        /// the start of the work item. Errors are kept in populateException instead of escaping on
        /// the pool thread.
        /// </summary>
        private void PopulateDriveTableAsync(WebFolderItemInfo[] rootItems)
        {
            Interlocked.Increment(ref populateThreadCount);
            WaitCallback cb = delegate
                                  {
                                      try
                                      {
                                          PopulateDriveTable(rootItems, null);
                                      }
                                      catch (Exception ex)
                                      {
                                          log.LogError("Error in PopulateDriveTableAsync: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message,
                                                 ex.StackTrace);
                                          Interlocked.Exchange(ref populateException, ex);
                                          populateError = true;
                                      }
                                      finally
                                      {
                                          Interlocked.Decrement(ref populateThreadCount);
                                      }
                                  };
            ThreadPool.QueueUserWorkItem(cb);
        }

        /// <summary>
        /// The node is counted before any work starts, so a parent that finishes first cannot reach
        /// zero while this child is still pending.
        /// </summary>
        private void PopulateDriveTableAsync(string path, WebFolderInfo folder, PopulateFolderInfo parent)
        {
            PopulateFolderInfo node = new PopulateFolderInfo();
            node.Parent = parent;
            node.Folder = folder;
            node.Increment();

            // Past the limit, the folder is scanned synchronously on the caller's thread. An
            // exception then goes to the caller's catch, and this node is not decremented.
            if (populateThreadCount > MaxPopulateThreads)
            {
                PopulateDriveTable(path, node);
                return;
            }

            Interlocked.Increment(ref populateThreadCount);
            WaitCallback cb = delegate
                                  {
                                      try
                                      {
                                          PopulateDriveTable(path, node);
                                      }
                                      catch (Exception ex)
                                      {
                                          log.LogError("Error in PopulateDriveTableAsync: {0}:{1}, StackTrace: {2}", ex.GetType().Name,
                                                 ex.Message, ex.StackTrace);
                                          Interlocked.Exchange(ref populateException, ex);
                                          populateError = true;
                                          // The node is decremented so that its ancestors' counts
                                          // stay balanced. No completion walk follows, because
                                          // populateException is now set.
                                          node.Decrement();
                                      }
                                      finally
                                      {
                                          Interlocked.Decrement(ref populateThreadCount);
                                      }
                                  };
            ThreadPool.QueueUserWorkItem(cb);
        }

        /// <summary>
        /// Marks a folder complete in its row once its whole subtree is stored. A failure is logged
        /// and swallowed, so that row simply stays incomplete.
        /// </summary>
        private void PopulateDriveTableComplete(WebFolderInfo folder, IDataRow row)
        {
            try
            {
                lock (lockDriveTable)
                {
                    folder.Complete = true;
                    row[ItemFieldIndex] = SerializeItem(folder);
                    driveTable.Update(row);
                }
            }
            catch (Exception e)
            {
                log.LogError("Error in PopulateDriveTableComplete: {0}:{1}, StackTrace: {2}", e.GetType().Name, e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Retries only errors whose message contains "500", sleeping 1 second between attempts.
        /// Any other error is rethrown at once. After 3 such failures it throws its own exception
        /// naming the path.
        /// </summary>
        private WebFolderItemInfo[] ListSubWebFolderItems(WebFolderInfo folder)
        {
            log.LogInfo("List web folder: {0}, thread count: {1}", folder.Path, populateThreadCount);

            const int maxTries = ListSubWebFolderItemsRetryCount;
            int tries;

            for(tries = 0; tries < maxTries; tries++)
            {
                try
                {
                    return skyDriveClient.ListSubWebFolderItems(folder);
                }
                catch (Exception e)
                {
                    log.LogError("Error in ListSubWebFolderItems('{0}'): {1}:{2}, StackTrace: {3}", folder.Path, e.GetType().Name, e.Message, e.StackTrace);
                    if (!e.Message.Contains("500"))
                        throw;
                    Thread.Sleep(1000);
                }
            }

            throw new Exception(string.Format("ListSubWebFolderItems failed {0} times for path: {1}", maxTries, folder.Path));
        }

        /// <summary>
        /// Looks up a row by internal path under lockDriveTable. A missing row yields null.
        /// </summary>
        private WebFolderItemInfo GetWebFolderItemInfo(string path)
        {
            lock (lockDriveTable)
            {
                IDataRow row = driveTable.Find(path);
                if (row == null)
                    return null;
                return DeserializeItem(row[ItemFieldIndex]);
            }
        }

        /// <summary>
        /// Null from FromString is returned as null. An exception is logged and yields an empty
        /// WebFolderItemInfo instead of null, so callers that dereference the result do not fail.
        /// Parse errors that FromString reports are logged but still returned.
        /// </summary>
        private WebFolderItemInfo DeserializeItem(object item)
        {
            try
            {
                WebFolderItemInfo wfii = WebFolderItemInfo.FromString(Convert.ToString(item));
                if (wfii == null)
                    return null;
                if (!string.IsNullOrEmpty(wfii.Errors))
                    log.LogError("Error in DeserializeItem: {0}", wfii.Errors);
                return wfii;
            }
            catch (Exception e)
            {
                log.LogError("Error in DeserializeItem: {0}:{1}, StackTrace: {2}", e.GetType().Name, e.Message, e.StackTrace);
                return new WebFolderItemInfo();
            }
        }

        private string SerializeItem(WebFolderItemInfo item)
        {
            StringBuilder sb = new StringBuilder();
            item.ToString(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Inserts or refreshes the row for one listed item and returns it. A changed or new item
        /// gets version tableVersion + 1 with its item text. An unchanged item keeps its version.
        /// For example, with tableVersion 5 and a stored version of 5, a changed date writes 6;
        /// equal dates write nothing new to the version.
        /// </summary>
        private IDataRow CheckWebFolderItemInfo(string path, WebFolderItemInfo item, bool checkModified, bool searchRenamed)
        {
            lock (lockDriveTable)
            {
                int version = tableVersion;
                IDataRow row = driveTable.Find(path);

                // A path that is missing from the table but lies under a path renamed during this
                // scan is redirected to the new location, together with the item's Path and Name,
                // so that no stale row is recreated.
                if (row == null && IsOldName(ref path))
                {
                    item.Path = TranslatePath(path, null);
                    item.Name = MessageAddress.GetFileName(item.Path);
                    row = driveTable.Find(path); //searching new name
                }

                bool update = true;

                if (row != null)
                {
                    if (checkModified) //Check Modified
                    {
                        WebFolderItemInfo itemOld = DeserializeItem(row[ItemFieldIndex]);
                        // A stored null date does not count as a change here, because compareNulls
                        // is false. An item the channel uploaded or moved, and whose date it
                        // cleared, therefore does not get a raised version.
                        if(!CompareDates(itemOld.DateModified, item.DateModified, false) ||
                            !CompareDates(itemOld.DateAdded, item.DateAdded, false))
                            version += 1;
                        else
                        {
                            // With equal dates, the item text is rewritten only if the stored
                            // modified date was set. A cleared date stays cleared.
                            update = itemOld.DateModified.HasValue;
                            string contentType = MimeHelper.GetContentType(itemOld.Name);
                            bool media = contentType.StartsWith("audio", StringComparison.InvariantCultureIgnoreCase) ||
                                         contentType.StartsWith("video", StringComparison.InvariantCultureIgnoreCase);
                            // Media with a null stored date whose listed added and modified dates
                            // match keeps null while the listed modified date is within the last
                            // MediaScanTimeInMinutes. The server may still change such files, so
                            // they are not reported as modified.
                            if(media && !itemOld.DateModified.HasValue && CompareDates(item.DateAdded, item.DateModified, true)
                                && item.DateModified.HasValue)
                            {
                                if (item.DateModified.Value > DateTime.UtcNow.AddMinutes(-MediaScanTimeInMinutes))
                                    item.DateModified = null;
                            }
                        }
                    }
                }
                else
                { //No path row found, search by ResourceId
                    // A missing path with a known ResourceId is treated as a rename made outside
                    // the channel. Its rows are moved to the new path and a "Rename" entry is
                    // added to renamed.
                    if (searchRenamed)
                        row = GetRowByResourceId(item.ResourceId);
                    if (row != null) //renaming file found
                    {
                        string oldPath = Convert.ToString(row[PathFieldIndex]);
                        RenamePathRows(oldPath, path, false);

                        MessageAddress ma = new MessageAddress(GetExternalAddress(oldPath), GetExternalAddress(path), "Rename");
                        renamed.Add(ma.ToString());
                    }
                    else
                    {
                        row = driveTable.Create(path);
                        row[PathFieldIndex] = path;
                        version += 1;
                    }
                }

                // A missing or DBNull stored version counts as 0 and forces the item text to be
                // written.
                object v = row[VersionFieldIndex];
                int version0 = 0;
                if (v != null && !Convert.IsDBNull(v))
                    version0 = Convert.ToInt32(v);
                else
                    update = true;

                if (version > version0)
                {
                    row[VersionFieldIndex] = version;
                    row[ItemFieldIndex] = SerializeItem(item);
                }
                else if (update)
                {
                    row[ItemFieldIndex] = SerializeItem(item);
                }
                driveTable.Update(path, row);
                return row;
            }
        }

        /// <summary>
        /// Builds the server-side path for an internal path from its first segment's stored Path
        /// plus the rest, without a trailing separator. Without a separator, the path is returned
        /// as it is. Without a root row, a leading separator is added instead. The optional
        /// Hashtable caches root rows across calls.
        /// </summary>
        private string TranslatePath(string path, Hashtable root)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            int pos = path.IndexOf(MessageAddress.PathSeparator);
            if (pos < 0)
                return path;

            string rootPath = path.Substring(0, pos + 1);
            WebFolderItemInfo rootItem;
            if (root == null)
                rootItem = GetWebFolderItemInfo(rootPath);
            else
            {
                rootItem = (WebFolderItemInfo)root[rootPath];
                if (rootItem == null)
                {
                    rootItem = GetWebFolderItemInfo(rootPath);
                    root[rootPath] = rootItem;
                }
            }
            if (rootItem == null)
                return MessageAddress.PathSeparator + path.TrimEnd(MessageAddress.PathSeparator);

            return rootItem.Path + path.Substring(pos).TrimEnd(MessageAddress.PathSeparator);
        }

        /// <summary>
        /// Rewrites path in place with the first oldNames path it is or, for a folder, lies under, so
        /// "old/x" becomes "new/x". Hashtable order is not defined, so overlapping prefixes may map either way.
        /// </summary>
        private bool IsOldName(ref string path)
        {
            foreach (DictionaryEntry pair in oldNames)
            {
                string oldPath = Convert.ToString(pair.Key);
                string newPath = Convert.ToString(pair.Value);
                if (path == oldPath || (oldPath.EndsWith(MessageAddress.PathSeparator.ToString()) && path.StartsWith(oldPath)))
                {
                    path = newPath + path.Substring(oldPath.Length);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stamps the current tableVersion on every row whose path starts with the given folder
        /// path, so that a subtree skipped as unchanged is not taken as stale by the base class. A
        /// stop or dispose aborts with an exception.
        /// </summary>
        private void MarkPathRowsUnchanged(string path)
        {
            lock (lockDriveTable)
            {
                int version = tableVersion;
                foreach (IDataRow r in driveTable)
                {
                    if (listening != 1 || disposed)
                        throw new Exception("MarkPathRowsUnchanged Aborted");

                    string rowPath = Convert.ToString(r[PathFieldIndex]);
                    if (rowPath.StartsWith(path))
                    {
                        r[VersionFieldIndex] = version;
                        driveTable.Update(r);
                    }
                }
            }
        }

        /// <summary>
        /// Linear search that deserializes every row. It is called from CheckWebFolderItemInfo,
        /// which already holds lockDriveTable.
        /// </summary>
        private IDataRow GetRowByResourceId(string resourceId)
        {
            foreach (IDataRow r in driveTable)
            {
                if (listening != 1 || disposed)
                    throw new Exception("GetRowByResourceId Aborted");

                WebFolderItemInfo item = DeserializeItem(r[ItemFieldIndex]);
                if (item != null && item.ResourceId == resourceId)
                    return r;
            }
            return null;
        }

        /// <summary>
        /// Clears the stored item text but keeps the row, its path and its version.
        /// </summary>
        protected override void EmptyItem(IDataRow row)
        {
            row[ItemFieldIndex] = string.Empty;
        }

        /// <summary>
        /// Writes the item to the row for a path, creating the row if needed, and stamps it with
        /// the current tableVersion. It is used after the channel's own changes, so these rows are
        /// not reported as changed by the next scan.
        /// </summary>
        private void CreateWebFolderItemInfo(string path, WebFolderItemInfo item)
        {
            lock (lockDriveTable)
            {
                IDataRow row = driveTable.Find(path);
                if (row == null)
                {
                    row = driveTable.Create(path);
                    row[PathFieldIndex] = path;
                }
                row[ItemFieldIndex] = SerializeItem(item);
                row[VersionFieldIndex] = tableVersion;
                driveTable.Update(path, row);
            }
        }

        #endregion

        /// <summary>
        /// The base is disposed first. The disposed flag it sets makes running progress callbacks
        /// cancel before the client is disposed.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            skyDriveClient.Dispose();
        }

        /// <summary>
        /// Sets api2 to tell the caller which download path was used. A message containing "409"
        /// switches to DownloadWithAPI2; any other error is rethrown.
        /// </summary>
        private Stream RequestDownloadFile(WebFileInfo fileInfo, string address, out bool api2)
        {
            try
            {
                api2 = false;
                return skyDriveClient.DownloadWebFile(fileInfo);
            }
            catch (Exception e)
            {
                if (e.Message.Contains("409"))
                {
                    log.LogError("Error in RequestDownloadFile '{0}': {1}:{2}, StackTrace: {3}, DownloadHost: {4}", fileInfo.Path, e.GetType().Name, e.Message, e.StackTrace, fileInfo.DownloadHost);
                    api2 = true;
                    return skyDriveClient.DownloadWithAPI2(fileInfo);
                }
                throw;
            }
        }

        /// <summary>
        /// Fills the attachment's name, dates and media type from the stored item, then downloads.
        /// A 404 for an item confirmed as gone yields null. A dropped connection ("EOF" with "0" in
        /// the message, or a ConnectStream.Read frame in the stack trace) retries once through
        /// DownloadItem with the parent folder's row. Anything else is rethrown.
        /// </summary>
        private MessageAttachment DownloadFile(WebFileInfo fileInfo, string address)
        {
            MessageAttachment attach = new MessageAttachment();
            attach.FileName = GetExternalAddress(fileInfo.Name);
            if(fileInfo.DateAdded.HasValue)
                attach.Created = fileInfo.DateAdded.Value;
            if(fileInfo.DateModified.HasValue)
                attach.Modified = fileInfo.DateModified.Value;
            attach.MediaType = fileInfo.ContentType;
            bool api2 = false;
            try
            {
                using (Stream source = RequestDownloadFile(fileInfo, address, out api2))
                {
                    DownloadFile(source, attach, fileInfo, address);
                    return attach;
                }
            }
            catch (Exception e)
            {
                // ItemExistsOrError returns true on a lookup failure, so a 404 is turned into null
                // only when the listing of the parent shows that the name is absent.
                if (e.Message.Contains("404") && !ItemExistsOrError(address))
                {
                    log.LogError("Error in DownloadFile '{0}': {1}:{2}, StackTrace: {3}, DownloadHost: {4}", address, e.GetType().Name, e.Message, e.StackTrace, fileInfo.DownloadHost);
                    return null;
                }
                else
                if ((e.Message.Contains("EOF") && e.Message.Contains("0")) || e.StackTrace.Contains("System.Net.ConnectStream.Read"))
                {
                    log.LogError("Error in DownloadFile '{0}': {1}:{2}, StackTrace: {3}, DownloadHost: {4}", address, e.GetType().Name, e.Message, e.StackTrace, fileInfo.DownloadHost);
                    string parent = MessageAddress.GetFolderName(address);
                    WebFolderItemInfo pitem = string.IsNullOrEmpty(parent) ? null : GetWebFolderItemInfo(parent);
                    try
                    {
                        using (Stream source = skyDriveClient.DownloadItem(pitem, fileInfo))
                        {
                            DownloadFile(source, attach, fileInfo, address);
                        }
                        return attach;
                    }
                    catch (Exception e1)
                    {
                        // The fallback tests the first exception's message. It is taken only if
                        // the first request did not already use API2.
                        if (e.Message.Contains("501") && !api2)
                        {
                            log.LogError("Error in DownloadFile '{0}': {1}:{2}, StackTrace: {3}", address, e1.GetType().Name, e1.Message, e1.StackTrace);
                            using (Stream source = skyDriveClient.DownloadWithAPI2(fileInfo))
                            {
                                DownloadFile(source, attach, fileInfo, address);
                            }
                            return attach;
                        }
                        throw;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Copies the source into a temporary stream sized from the item and hands it to the
        /// attachment at position 0. The progress callback throws to stop the copy on dispose, on a
        /// stop of listening, or on Cancel. On any failure, the temporary stream is closed before
        /// the exception is rethrown.
        /// </summary>
        private void DownloadFile(Stream source, MessageAttachment attach, WebFileInfo fileInfo, string address)
        {
            Stream content = FileUtils.CreateTempStream(fileInfo.Size);
            try
            {
                Action<long> progress = delegate(long position)
                                            {
                                                if (disposed)
                                                    throw new InvalidOperationException("Object disposed. Download operation cancelled.");

                                                if (listening != 1)
                                                    throw new Exception("Not listening");

                                                ProgressEventArgs args = new ProgressEventArgs(attach.FileName, address, position, fileInfo.Size, "Downloading");
                                                OnProgress(args);
                                                if (args.Cancel)
                                                    throw new InvalidOperationException("Download operation cancelled.");
                                            };
                FileUtils.CopyStream(source, content, progress);
                content.Position = 0;
                attach.Content = content;
            }
            catch
            {
                content.Close();
                throw;
            }
        }

        public override bool Send(object source, string addressStr)
        {
            if (addressStr.StartsWith(Prefix, StringComparison.InvariantCultureIgnoreCase))
            {
                SimpleMessage message = SimpleMessage.ToSimpleMessage(source);
                MessageAddress ma = new MessageAddress(addressStr);
                message.To = ma.ResourceAddress;

                try
                {
                    if (string.IsNullOrEmpty(message.Command) || string.Compare(message.Command, "Copy") == 0)
                        SendToSkyDrive(message);
                    else if (string.Compare(message.Command, "Rename") == 0)
                        RenameInSkyDrive(message, ma);
                    else if (string.Compare(message.Command, "Move") == 0)
                        MoveInSkyDrive(message, ma);
                    else if (string.Compare(message.Command, "Delete") == 0)
                        RemoveFromSkyDrive(message);
                    else
                        return false;
                    return true;
                }
                catch (Exception e)
                {
                    log.LogError("Error in Send: {0}:{1}, StackTrace: {2}", e.GetType().Name, e.Message, e.StackTrace);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// On 403 or code 1000, a name clash is assumed: when the source still exists and the
        /// target exists, the target is deleted and the rename tried again; else the error stands. On 404 or code 3000 the
        /// error is ignored only if the source is confirmed gone. The renamed item from the client
        /// replaces the caller's item.
        /// </summary>
        private void RenameWebFolderItem(ref WebFolderItemInfo item, string newName, string oldPath, string newPath)
        {
            try
            {
                // On success, the client's returned item replaces the caller's item, and
                // RenameInSkyDrive stores it under the new path.
                item = skyDriveClient.RenameWebFolderItem(item, newName);
            }
            catch (Exception e)
            {
                log.LogError("Error in RenameInSkyDrive: {0}:{1}, StackTrace: {2}", e.GetType().Name, e.Message, e.StackTrace);
                if (e.Message.Contains("403") || e.Message.Contains("\"code\":1000"))
                {
                    if (!ItemExists(oldPath, false))
                        throw;
                    if (!ItemExists(newPath, false))
                        throw;
                    // Only one retry follows the delete; an error from the second rename goes back
                    // to the caller.
                    RemoveFromSkyDrive(newPath);
                    item = skyDriveClient.RenameWebFolderItem(item, newName);
                }
                else
                    if (e.Message.Contains("404") || e.Message.Contains("\"code\":3000"))
                    {
                        if (ItemExistsOrError(oldPath))
                            throw;
                    }
                    else
                        throw;
            }
        }

        /// <summary>
        /// Renames an item on the server, then moves the rows under lockDriveTable with
        /// saveInOldNames set, so that a scan in flight redirects the old paths. Finally the new
        /// row and each ancestor's modified date are written. A path with no row is ignored.
        /// </summary>
        private void RenameInSkyDrive(SimpleMessage message, MessageAddress address)
        {
            lock (lockSync)
            {
                string path = GetInternalAddress(address.ResourceAddress);
                string newPath = GetInternalAddress(address.NewResourceAddress);
                string newName = GetInternalAddress(address.NewName);

                WebFolderItemInfo item = GetWebFolderItemInfo(path);
                if (item == null)
                    return;

                RenameWebFolderItem(ref item, newName, path, newPath);

                lock (lockDriveTable)
                {
                    RenamePathRows(path, newPath, true);
                }

                CreateWebFolderItemInfo(newPath, item);
                UpdateParentFolderItems(newPath, item.DateModified);
            }
        }

        /// <summary>
        /// Moves an item into the folder that holds NewName, creating that folder if needed. A
        /// "code":1000 clash with an existing target deletes the target and moves again. A
        /// "code":3000 error is ignored when the source is confirmed gone. The rows then move with
        /// the new paths recorded in oldNames.
        /// </summary>
        private void MoveInSkyDrive(SimpleMessage message, MessageAddress address)
        {
            lock (lockSync)
            {
                string path = GetInternalAddress(address.ResourceAddress);
                string newPath = GetInternalAddress(address.NewName);
                WebFolderItemInfo item = GetWebFolderItemInfo(path);
                if (item == null)
                    return;

                string newFolder = MessageAddress.GetParentFolderName(newPath);
                WebFolderInfo destFolderInfo = EnsureFolder(newFolder);
                try
                {
                    skyDriveClient.MoveWebFolderItem(item, destFolderInfo);
                }
                catch (Exception e)
                {
                    log.LogError("Error in MoveInSkyDrive: {0}:{1}, StackTrace: {2}", e.GetType().Name, e.Message, e.StackTrace);
                    if (e.Message.Contains("\"code\":1000"))
                    {
                        if (!ItemExists(path, false))
                            throw;
                        if (!ItemExists(newPath, false))
                            throw;
                        RemoveFromSkyDrive(newPath);
                        skyDriveClient.MoveWebFolderItem(item, destFolderInfo);
                    }
                    else
                        if (e.Message.Contains("\"code\":3000"))
                        {
                            if (ItemExistsOrError(path))
                                throw;
                        }
                        else
                            throw;
                }

                lock (lockDriveTable)
                {
                    RenamePathRows(path, newPath, true);
                }
                // Clearing the moved item's modified date and the ancestors' dates makes the next
                // scan list those folders again, because a null folder date never matches in
                // PopulateDriveTable.
                item.DateModified = null;
                CreateWebFolderItemInfo(newPath, item);
                UpdateParentFolderItems(newPath, null);
            }
        }

        /// <summary>
        /// Moves every row at oldPath, and for a folder path every row below it, to the new prefix,
        /// and recomputes each item's Path. For example, with oldPath "A/" and path "C/", the row
        /// "A/x" becomes "C/x". A row already at the target path is deleted first, and the scan
        /// then starts over, because the table changed during the enumeration.
        /// </summary>
        private void RenamePathRows(string oldPath, string path, bool saveInOldNames)
        {
            if (oldPath == path)
                return;

            if (saveInOldNames)
                oldNames[oldPath] = path;

            Hashtable root = new Hashtable();
            bool rename = true;
            while (rename)
            {
                rename = false;
                foreach (IDataRow r in driveTable)
                {
                    string rowPath = Convert.ToString(r[PathFieldIndex]);
                    if (rowPath == oldPath || (oldPath.EndsWith(MessageAddress.PathSeparator.ToString()) && rowPath.StartsWith(oldPath)))
                    {
                        string newPath = path + rowPath.Substring(oldPath.Length);
                        WebFolderItemInfo item = DeserializeItem(r[ItemFieldIndex]);
                        item.Path = TranslatePath(newPath, root);
                        IDataRow row0 = driveTable.Find(newPath);
                        if (row0 != null)
                            driveTable.Delete(row0);
                        r[PathFieldIndex] = newPath;
                        r[ItemFieldIndex] = SerializeItem(item);
                        driveTable.Update(r);
                        if (row0 != null)
                        {
                            rename = true;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With no attachments, the To path itself is deleted, whether it is a file or a folder.
        /// Otherwise each attachment is deleted as a file inside the folder of To. All of this runs
        /// under lockSync.
        /// </summary>
        private void RemoveFromSkyDrive(SimpleMessage message)
        {
            lock (lockSync)
            {
                message.To = GetInternalAddress(message.To);
                if (message.Attachments.Count == 0)
                {
                    RemoveFromSkyDrive(message.To);
                    return;
                }

                string rootFolder = MessageAddress.GetFolderName(message.To);
                foreach (MessageAttachment attach in message.Attachments)
                {
                    RemoveFileFromSkyDrive(rootFolder, GetInternalAddress(attach.FileName));
                }
            }
        }

        /// <summary>
        /// Deletes a folder or file on the server, then drops its rows. A folder drops its whole
        /// subtree. A 404 or "code":3000 error is ignored only when the item is confirmed gone.
        /// Afterwards, the top folder's modified date from a fresh root listing is written to every
        /// ancestor row.
        /// </summary>
        private void RemoveFromSkyDrive(string path)
        {
            WebFolderItemInfo item = GetWebFolderItemInfo(path);
            if (item == null)
                return;

            if (item.IsFolder)
            {
                try
                {
                    string folderPath = MessageAddress.GetFolderName(path.TrimEnd(MessageAddress.PathSeparator));
                    WebFolderItemInfo pitem = string.IsNullOrEmpty(folderPath) ? null : GetWebFolderItemInfo(folderPath);
                    skyDriveClient.DeleteWebFolder((WebFolderInfo)item, pitem);
                }
                catch (Exception e)
                {
                    if ((!e.Message.Contains("404") && !e.Message.Contains("\"code\":3000")) || ItemExistsOrError(path))
                        throw;
                }
                DeletePathRows(path);
            }
            else
            {
                try
                {
                    string folderName = MessageAddress.GetFolderName(path);
                    WebFolderItemInfo pitem = string.IsNullOrEmpty(folderName) ? null : GetWebFolderItemInfo(folderName);
                    skyDriveClient.DeleteWebFile((WebFileInfo)item, pitem);
                }
                catch (Exception e)
                {
                    if ((!e.Message.Contains("404") && !e.Message.Contains("\"code\":3000")) || ItemExistsOrError(path))
                        throw;
                }
                DeletePathRow(path);
            }
            WebFolderInfo topFolder = GetTopFolder(path);
            if (topFolder != null)
                UpdateParentFolderItems(path, topFolder.DateModified);
        }

        /// <summary>
        /// Reports true on a lookup error, so callers that rethrow when the item exists also
        /// rethrow when existence cannot be checked.
        /// </summary>
        private bool ItemExistsOrError(string path)
        {
            return ItemExists(path, true);
        }

        /// <summary>
        /// Lists the parent on the server and looks for the name case-insensitively. The stored
        /// parent Path is refreshed when TranslatePath gives a different value, and a found item's
        /// row is refreshed too. A missing parent row or any exception returns the error argument.
        /// </summary>
        private bool ItemExists(string address, bool error)
        {
            try
            {
                string fullPath = GetInternalAddress(address);
                string path = fullPath.TrimEnd(MessageAddress.PathSeparator);
                string parentPath = MessageAddress.GetFolderName(path);
                string name = MessageAddress.GetFileName(path);
                WebFolderItemInfo[] items;
                WebFolderItemInfo parentFolderInfo;
                if (string.IsNullOrEmpty(parentPath))
                    items = skyDriveClient.ListRootWebFolderItems();
                else
                {
                    parentFolderInfo = GetWebFolderItemInfo(parentPath);
                    if (parentFolderInfo == null)
                        return error;
                    string newParent = TranslatePath(parentPath, null);
                    if (string.Compare(parentFolderInfo.Path, newParent, true) != 0)
                    {
                        parentFolderInfo.Path = newParent;
                        lock (lockDriveTable)
                        {
                            IDataRow row0 = driveTable.Find(parentPath);
                            if (row0 != null)
                            {
                                row0[ItemFieldIndex] = SerializeItem(parentFolderInfo);
                                driveTable.Update(row0);
                            }
                        }
                    }
                    items = skyDriveClient.ListSubWebFolderItems((WebFolderInfo)parentFolderInfo);
                }
                foreach (WebFolderItemInfo item in items)
                {
                    if (string.Compare(item.Name, name, true) == 0)
                    {
                        lock (lockDriveTable)
                        {
                            IDataRow row0 = driveTable.Find(fullPath);
                            if (row0 != null)
                            {
                                row0[ItemFieldIndex] = SerializeItem(item);
                                driveTable.Update(row0);
                            }
                        }
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return error;
            }
        }

        /// <summary>
        /// Deletes one file inside a folder, then its row, and propagates the top folder's date
        /// upward as RemoveFromSkyDrive(string) does. A missing row, or a row that is not a file,
        /// is ignored.
        /// </summary>
        private void RemoveFileFromSkyDrive(string rootFolder, string fileName)
        {
            string internalAddress = MessageAddress.Combine(rootFolder, fileName);
            WebFileInfo fileInfo = GetWebFolderItemInfo(internalAddress) as WebFileInfo;
            if (fileInfo == null)
                return;
            try
            {
                WebFolderItemInfo pitem = string.IsNullOrEmpty(rootFolder) ? null : GetWebFolderItemInfo(rootFolder);
                skyDriveClient.DeleteWebFile(fileInfo, pitem);
            }
            catch (Exception e)
            {
                if ((!e.Message.Contains("404") && !e.Message.Contains("\"code\":3000")) || ItemExistsOrError(internalAddress))
                    throw;
            }

            DeletePathRow(internalAddress);
            WebFolderInfo topFolder = GetTopFolder(internalAddress);
            if (topFolder != null)
                UpdateParentFolderItems(internalAddress, topFolder.DateModified);
        }

        /// <summary>
        /// Takes the first path segment and finds the root folder with exactly that name
        /// (case-sensitive) in a fresh listing. A path without a separator has no top folder and
        /// yields null.
        /// </summary>
        private WebFolderInfo GetTopFolder(string path)
        {
            int i = path.IndexOf(MessageAddress.PathSeparator);
            if (i < 0)
                return null;
            string topFolder = path.Substring(0, i);
            foreach (WebFolderItemInfo item0 in skyDriveClient.ListRootWebFolders())
            {
                WebFolderInfo folder = (WebFolderInfo)item0;
                if (folder.Name == topFolder)
                    return folder;
            }
            return null;
        }

        /// <summary>
        /// The destination folder chain is created first. A single attachment is uploaded under the
        /// caller's original address, which is passed to the client as its address. With several
        /// attachments, each address is built from its own internal path.
        /// </summary>
        private void SendToSkyDrive(SimpleMessage message)
        {
            string address = message.To;
            message.To = GetInternalAddress(message.To);
            string rootFolder = MessageAddress.GetFolderName(message.To);
            EnsureFolder(rootFolder);

            if (message.Attachments.Count == 1)
            {
                UploadFileToSkyDrive(rootFolder, message.Attachments[0], address);
                return;
            }

            foreach (MessageAttachment attachment in message.Attachments)
            {
                UploadFileToSkyDrive(rootFolder, attachment, null);
            }
        }

        /// <summary>
        /// The attachment name may contain separators. The name is split so that the last segment
        /// becomes the file name and its folder chain is ensured. Empty content is not uploaded,
        /// but the folder row still has its date cleared. After a successful upload, the file and
        /// folder rows are written under lockSync.
        /// </summary>
        private void UploadFileToSkyDrive(string rootFolder, MessageAttachment attach, string address)
        {
            string fileName = GetInternalAddress(attach.FileName);
            string path = MessageAddress.Combine(rootFolder, fileName);

            string folderPath;
            WebFolderInfo folderInfo;
            int pos = path.LastIndexOf(MessageAddress.PathSeparator);
            if (pos < 0)
            {
                folderPath = null;
                folderInfo = null;
            }
            else
            {
                folderPath = path.Substring(0, pos + 1);
                fileName = path.Substring(pos + 1);
                folderInfo = EnsureFolder(folderPath);
                if (folderInfo == null)
                    return;
            }

            GetWebFolderItemInfo(path);

            WebFileInfo item = null;

            address = address ?? GetExternalAddress(path);

            // The using block disposes the stream it gets, which includes an attachment's own
            // Content stream.
            using (Stream source = GetContentStream(attach))
            {
                if (source.Length > Limit10GB)
                    throw new InvalidOperationException(string.Format("Can't upload file larger 10GB: {0}", fileName));

                if (source.Length > 0)
                {
                    source.Position = 0;
                    try
                    {
                        item = skyDriveClient.UploadWebFileBits(fileName, address, folderInfo, source, attach.Modified);
                    }
                    catch (Exception e)
                    {
                        // A message containing "LockMismatch" uploads the same bytes under the
                        // next free " (n)" name. That branch returns without writing any rows, so
                        // the new file first appears through a later scan.
                        if (e.Message.Contains("LockMismatch"))
                        {
                            log.LogError("LockMismatch for file: {0}", fileName);
                            fileName = GetAlternateFileName(folderPath, fileName);
                            source.Position = 0;
                            skyDriveClient.UploadWebFileBits(fileName, address, folderInfo, source, attach.Modified);
                            return;
                        }
                        throw;
                    }
                }
            }

            // A cleared date means the next scan will not report this upload as a change, because
            // CheckWebFolderItemInfo treats a stored null date as equal to any listed date.
            if (item != null)
                item.DateModified = null;

            lock (lockSync)
            {
                if (item != null)
                    CreateWebFolderItemInfo(path, item);

                if (folderInfo != null)
                {
                    folderInfo.DateModified = null;
                    CreateWebFolderItemInfo(folderPath, folderInfo);
                    UpdateParentFolderItems(folderPath, null);
                }
            }
        }

        /// <summary>
        /// Tries "name (1)" to "name (100)" with the original extension, checking only the local
        /// table. For example, "report.txt" becomes "report (1).txt" when that row is free. After
        /// 100 taken names it throws.
        /// </summary>
        private string GetAlternateFileName(string folder, string fileName)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            for (int i = 1; i <= 100; i++)
            {
                string name0 = Path.ChangeExtension(name + " (" + i.ToString() + ")", ext);
                string path = MessageAddress.Combine(folder, name0);
                if (GetWebFolderItemInfo(path) == null)
                    return name0;
            }
            throw new Exception(string.Format("GetAlternateFileName failed for file {0}", fileName));
        }

        /// <summary>
        /// Takes the first source present, in this order: Content, then Data, then Body encoded
        /// with Encoding.Default. With none, it returns an empty stream, which UploadFileToSkyDrive
        /// skips.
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
        /// Returns the stored folder for a path ending in a separator, creating any missing folders
        /// on the server from the top down through recursion. For "A/B/", the search starts before
        /// the trailing separator and finds index 1, so the parent is "A/" and the name is "B". A
        /// path shorter than 2 characters yields null. Runs under lockSync.
        /// </summary>
        private WebFolderInfo EnsureFolder(string folder)
        {
            lock (lockSync)
            {
                WebFolderInfo itemInfo = GetWebFolderItemInfo(folder) as WebFolderInfo;
                if (itemInfo != null)
                    return itemInfo;

                if (folder.Length < 2)
                    return null;

                int i = folder.LastIndexOf(MessageAddress.PathSeparator, folder.Length - 2);
                if (i < 0)
                {
                    try
                    {
                        itemInfo = skyDriveClient.CreateRootWebFolder(folder.TrimEnd(MessageAddress.PathSeparator), WebFolderCategoryType.Documents,
                                                                  WebFolderItemShareType.Private);
                    }
                    catch (Exception e)
                    {
                        // A 403 from a create is taken to mean that the folder already exists; it
                        // is looked up by name. If the lookup fails, the original error is
                        // rethrown.
                        if (!e.Message.Contains("403"))
                            throw;
                        itemInfo = FindRootFolderItem(folder.TrimEnd(MessageAddress.PathSeparator)) as WebFolderInfo;
                        if (itemInfo == null)
                            throw;
                    }
                }
                else
                {
                    string parentFolder = folder.Substring(0, i + 1);
                    WebFolderInfo parentFolderInfo = EnsureFolder(parentFolder);
                    if (parentFolderInfo == null)
                        return null;

                    string folderName = folder.Substring(i + 1, folder.Length - i - 2);
                    try
                    {
                        itemInfo = skyDriveClient.CreateSubWebFolder(folderName, parentFolderInfo);
                    }
                    catch (Exception e)
                    {
                        if (!e.Message.Contains("403"))
                            throw;
                        itemInfo = FindSubFolderItem(folderName, parentFolderInfo) as WebFolderInfo;
                        if (itemInfo == null)
                            throw;
                    }

                    // The parent takes the new child's modified date, and so does every ancestor
                    // above it, keeping their stored dates in line with the change just made.
                    parentFolderInfo.DateModified = itemInfo.DateModified;
                    CreateWebFolderItemInfo(parentFolder, parentFolderInfo);
                    UpdateParentFolderItems(parentFolder, itemInfo.DateModified);
                }

                CreateWebFolderItemInfo(folder, itemInfo);
                return itemInfo;
            }
        }

        /// <summary>
        /// Case-insensitive name match in a root folder listing. Listing errors are logged and give
        /// null, which makes EnsureFolder rethrow its 403.
        /// </summary>
        private WebFolderItemInfo FindRootFolderItem(string folderName)
        {
            try
            {
                WebFolderItemInfo[] items = skyDriveClient.ListRootWebFolders();
                foreach (WebFolderItemInfo item in items)
                {
                    if (string.Compare(item.Name, folderName, true) == 0)
                        return item;
                }
            }
            catch (Exception e)
            {
                log.LogError("Error in FindRootFolderItem: {0}:{1}, StackTrace: {2}", e.GetType().Name, e.Message, e.StackTrace);
            }
            return null;
        }

        private WebFolderItemInfo FindSubFolderItem(string folderName, WebFolderInfo parentFolderInfo)
        {
            try
            {
                WebFolderItemInfo[] items = skyDriveClient.ListSubWebFolderItems(parentFolderInfo);
                foreach (WebFolderItemInfo item in items)
                {
                    if (string.Compare(item.Name, folderName, true) == 0)
                        return item;
                }
            }
            catch (Exception e)
            {
                log.LogError("Error in FindSubFolderItem: {0}:{1}, StackTrace: {2}", e.GetType().Name, e.Message, e.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Writes the given date, which may be null, to each ancestor folder row from the nearest
        /// upward. It stops at the first ancestor without a row.
        /// </summary>
        private void UpdateParentFolderItems(string path, DateTime? dateModified)
        {
            string parentFolder = MessageAddress.GetFolderName(path.TrimEnd(MessageAddress.PathSeparator));
            while (!string.IsNullOrEmpty(parentFolder))
            {
                WebFolderInfo folder = (WebFolderInfo)GetWebFolderItemInfo(parentFolder);
                if(folder == null)
                    return;
                folder.DateModified = dateModified;
                CreateWebFolderItemInfo(parentFolder, folder);
                parentFolder = MessageAddress.GetFolderName(parentFolder.TrimEnd(MessageAddress.PathSeparator));
            }
        }

        /// <summary>
        /// Rewrites every segment to its internal form. The first segment also passes through
        /// RewriteSpecialToInternal, which returns it unchanged.
        /// </summary>
        protected override string GetInternalAddress(string address)
        {
            string[] parts = address.Split(MessageAddress.PathSeparator);
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = RewritePartToInternal(parts[i]);
                if (i == 0)
                    parts[i] = RewriteSpecialToInternal(parts[i]);
            }
            return string.Join(MessageAddress.PathSeparator.ToString(), parts);
        }

        private string RewriteSpecialToInternal(string name)
        {
            return name;
        }

        /// <summary>
        /// Rewrites one segment to its internal form. A leading or trailing period becomes U+2024,
        /// and a leading space becomes U+00A0. U+FF1F, U+FF1B and U+FF5C are swapped for other
        /// characters. An empty segment is returned unchanged, and every replacement keeps the
        /// segment's length.
        /// </summary>
        private string RewritePartToInternal(string name)
        {
            int count = name.Length;
            if (count == 0)
                return name;

            char lookalike = (char)0x2024; //Looks like a period

            if (name[0] == '.')
                name = lookalike + name.Substring(1);

            if (name[0] == ' ')
            {
                char noBreakSpace = (char)0xa0; //NO-BREAK SPACE
                name = noBreakSpace + name.Substring(1); 
            }

            if (name[count - 1] == '.')
                name = name.Substring(0, name.Length - 1) + lookalike;

            char original = (char)0x003b;
            name = name.Replace(original, '\x003b');

            original = (char)0xff1f;
            lookalike = (char)0x203d;
            name = name.Replace(original, lookalike);

            original = (char)0xff1b;
            lookalike = (char)0x003b;
            name = name.Replace(original, lookalike);

            original = (char)0xff5c;
            lookalike = (char)0x2502;
            name = name.Replace(original, lookalike);

            return name;
        }

        /// <summary>
        /// First passes each of four lookalike-period extensions with its real-period form to
        /// MessageAddress.ChangeExtension. Then every segment is rewritten to its external form.
        /// </summary>
        protected override string GetExternalAddress(string address)
        {
            char periodLookalike = (char)0x2024;
            address = MessageAddress.ChangeExtension(address, periodLookalike + "cs", ".cs");
            address = MessageAddress.ChangeExtension(address, periodLookalike + "vb", ".vb");
            address = MessageAddress.ChangeExtension(address, periodLookalike + "asax", ".asax");
            address = MessageAddress.ChangeExtension(address, periodLookalike + "config", ".config");
            string[] parts = address.Split(MessageAddress.PathSeparator);
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = RewritePartToExternal(parts[i]);
                if (i == 0)
                    parts[i] = RewriteSpecialToExternal(parts[i]);
            }
            return string.Join(MessageAddress.PathSeparator.ToString(), parts);
        }

        private string RewriteSpecialToExternal(string name)
        {
            return name;
        }

        /// <summary>
        /// Undoes the leading and trailing lookalike period, the no-break space and the U+203D and
        /// U+2502 swaps. A semicolon becomes U+FF1B only when the segment contains a character in
        /// the range above 0x2000 up to 0xFA2D.
        /// </summary>
        protected override string RewritePartToExternal(string name)
        {
            int count = name.Length;
            if (count == 0)
                return name;

            char lookalike = (char)0x2024; //Looks like a period
            if (name[0] == lookalike)
                name = "." + name.Substring(1);

            char noBreakSpace = (char)0xa0; //NO-BREAK SPACE
            if (name[0] == noBreakSpace)
                name = " " + name.Substring(1); 

            if (name[count - 1] == lookalike)
                name = name.Substring(0, name.Length - 1) + ".";

            char semicolon = ';';
            bool unicodeChars = false;
            foreach (char c in name)
                if (c > 0x2000 && c <= 0xfa2d)
                {
                    unicodeChars = true;
                    break;
                }
            if (unicodeChars)
            {
                char fullwidthSemicolon = (char)0xff1b;
                name = name.Replace(semicolon, fullwidthSemicolon);
            }
            else
                name = name.Replace(semicolon, '\x003b');

            lookalike = (char)0x203d;
            char original = (char)0xff1f;
            name = name.Replace(lookalike, original);
            lookalike = (char)0x2502;
            original = (char)0xff5c;
            name = name.Replace(lookalike, original);
            
            return name;
        }
    }
}
