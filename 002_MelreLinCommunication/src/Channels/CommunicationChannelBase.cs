/*
 * Keeps a local drive table of paths, each stamped with a version, and turns rows that differ from
 * the current version into batches of addresses for a listener. Listen loops on one thread. Under
 * lockSync it asks GetNewMessages for a batch; otherwise it waits on waitHandle and either
 * repopulates the table through the derived PopulateDriveTable when the wait times out, or calls
 * ProcessChangeNotification when signalled. This continues until StopListen clears the listening
 * flag. Receive then turns each returned address into a folder listing, a file attachment or a
 * SimpleMessage for copy, move, rename or delete, deciding by what the table holds. In this class,
 * reads and writes of driveTable are made under lockDriveTable, and each batch is also written to
 * a text file that is replayed until a later Listen call discards it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Context.Interfaces;
using Context.Interfaces.Communication;
using Context.Interfaces.Configuration;
using Context.Interfaces.Data;
using Context.Interfaces.Logging;
using Context.Interfaces.Schema;
using Context.Interfaces.Services;

namespace MelreLin.Communication.Channels
{
    /// <summary>
    /// Communication Channel.
    /// </summary>
    internal abstract class CommunicationChannelBase : ICommunicationChannel
    {
        #region Constants

        /// <summary>
        /// Context key holding the polling interval in minutes; SetupBaseSettings converts it to
        /// milliseconds.
        /// </summary>
        private const string CheckIntervalSetting = "CheckInterval";

        private const string DataSource = "DataSource";

        /// <summary>
        /// Key looked up in the configuration manager, not in the channel context, for the folder
        /// that holds the buffered batch file.
        /// </summary>
        private const string DataFolder = "DataSources.DataFolder";

        private const string SchemaResource = "SchemaResource";

        /// <summary>
        /// Context keys for the account; the password value goes through CryptographyHelpers.Decode
        /// before it is stored.
        /// </summary>
        private const string LoginSettings = "Login";

        private const string PasswordSettings = "Password";

        /// <summary>
        /// Позиция поля "PATH" в таблице накопленных изменений.
        /// </summary>
        protected const int PathFieldIndex = 0;

        #endregion

        #region Fields

        /// <summary>
        /// Channel name
        /// </summary>
        protected readonly string name;

        /// <summary>
        /// File Log adapter.
        /// </summary>
        protected readonly ILog log;

        /// <summary>
        /// Data Source to connect.
        /// </summary>
        protected readonly IDataSource dataSource;

        /// <summary>
        /// Drive Table context.
        /// </summary>
        protected readonly IDataTable driveTable;

        /// <summary>
        /// Account name read once in the constructor; this class only stores it for derived
        /// channels.
        /// </summary>
        protected readonly string username;

        protected readonly string password;

        /// <summary>
        /// Absolute folder, created if missing in SetupDataSource, where GetNewMessages and
        /// BeforeListening keep the batch file named after the channel with a .txt extension.
        /// </summary>
        protected string dataFolder;

        /// <summary>
        /// Created on the first Listen pass. StopListen sets it so a pending WaitOne in Listen
        /// returns at once instead of after checkInterval.
        /// </summary>
        protected AutoResetEvent waitHandle;

        /// <summary>
        /// Interval between checks.
        /// </summary>
        protected int checkInterval;

        /// <summary>
        /// Current table state versoin.
        /// </summary>
        protected int tableVersion;

        /// <summary>
        /// Whether channel populated the repository?
        /// </summary>
        protected bool hasData;

        /// <summary>
        /// Whether it need instant name to start processing.
        /// </summary>
        protected bool hasWait;

        /// <summary>
        /// Is it listening mode?
        /// </summary>
        protected int listening;

        /// <summary>
        /// Was listening start up ever.
        /// </summary>
        protected bool started;

        /// <summary>
        /// Error message.
        /// </summary>
        protected readonly ThreadLocal<string> lastErrorMessage;

        /// <summary>
        /// Never set in this class and read on the listening thread, hence volatile. While true,
        /// rows older than tableVersion are neither reported nor deleted, and Listen does not mark
        /// the channel as having data.
        /// </summary>
        protected volatile bool populateError;

        /// <summary>
        /// Guards driveTable and the version stamps in it. Listen takes lockSync before this lock,
        /// so code that already holds lockDriveTable must not then take lockSync.
        /// </summary>
        protected readonly object lockDriveTable;

        /// <summary>
        /// Serialises CheckPopulateInProcess and GetNewMessages inside Listen, so only one caller
        /// computes a batch at a time.
        /// </summary>
        protected readonly object lockSync;

        /// <summary>
        /// Addresses queued for the next batch; GetNewMessages appends them after the sorted table
        /// addresses and then clears the list.
        /// </summary>
        protected List<string> renamed;

        /// <summary>
        /// Is the channel disposed is
        /// </summary>
        protected bool disposed;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes the channel, creates its log and reads configuration settings.
        /// </summary>
        /// <param name="context"> Context setup channel. </param>
        public CommunicationChannelBase(IContext context)
        {
            this.lastErrorMessage = new ThreadLocal<string>();
            this.renamed = new List<string>();
            this.lockDriveTable = new object();
            this.lockSync = new object();

            // The context name also names the drive table and the buffered batch file.
            this.name = context.Name;

            // Configure logging
            this.SetupLogger(context, out this.log);

            // Load basic configuration settings
            this.SetupBaseSettings(context);

            // Read the account
            this.username = Convert.ToString(context[LoginSettings]);

            // The decoded result of CryptographyHelpers.Decode is stored, not the configured
            // value.
            this.password = CryptographyHelpers.Decode(Convert.ToString(context[PasswordSettings]));

            // Configure the DataSource
            this.SetupDataSource(context, out this.dataSource, out this.driveTable);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Supplied by derived channels; ID and Account appear in the log lines written here.
        /// </summary>
        public abstract string ID { get; }

        public abstract string Name { get; }

        public abstract string Prefix { get; }

        public abstract string Account { get; }

        /// <summary>
        /// Each thread sees only a value stored on that same thread; nothing in this class stores
        /// one.
        /// </summary>
        public string LastErrorMessage
        {
            get
            {
                return this.lastErrorMessage.Value;
            }
        }

        /// <summary>
        /// Write-only; Listen, Clear and SetCurrentVersion also assign the field, and this class
        /// never reads it.
        /// </summary>
        public bool HasWait
        {
            set
            {
                this.hasWait = value;
            }
        }

        /// <summary>
        /// Set once a started channel finishes a scan with no new messages and no populate error,
        /// or when SetCurrentVersion finds a positive version; Clear resets it.
        /// </summary>
        public bool HasData
        {
            get
            {
                return this.hasData;
            }
        }

        public virtual bool CanListen
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// True only after data has been populated and the table holds at most one row.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return this.hasData && this.IsEmptyData;
            }
        }

        /// <summary>
        /// At most one row counts as empty, allowing for the root row that CreateOrUpdateRoot keeps
        /// alongside the items.
        /// </summary>
        public bool IsEmptyData
        {
            get
            {
                lock (this.lockDriveTable)
                {
                    return this.driveTable.Count <= 1;
                }
            }
        }

        /// <summary>
        /// Calls Connect(false) first and asks EnsureConnected only when that succeeds; Receive
        /// uses this before resolving an item missing from the table.
        /// </summary>
        public virtual bool IsConnected
        {
            get
            {
                if (!this.Connect(false))
                {
                    this.log.LogInfo("Not connected.");
                    return false;
                }

                return this.EnsureConnected();
            }
        }

        /// <summary>
        /// These return a context key and a resource name, not values. The constructor reads them
        /// before a derived constructor body has run, so overrides must not depend on derived
        /// instance fields.
        /// </summary>
        public abstract string DataSourceName { get; }

        public abstract string SchemaResourceName { get; }

        #endregion

        #region Public Events

        /// <summary>
        /// Message processing events.
        /// </summary>
        public event EventHandler<ProgressEventArgs> Progress
        {
            add
            {
                this.progressEvent += value;
            }

            remove
            {
                this.progressEvent -= value;
            }
        }

        /// <summary>
        /// Error events.
        /// </summary>
        public event EventHandler<CommunicationErrorEventArgs> Error
        {
            add
            {
                this.errorEvent += value;
            }

            remove
            {
                this.errorEvent -= value;
            }
        }

        #endregion

        #region Methods

        #region Multi-threading support

        /// <summary>
        /// Backing delegates for the custom event accessors above, invoked by OnProgress and
        /// OnError.
        /// </summary>
        private EventHandler<ProgressEventArgs> progressEvent;

        private EventHandler<CommunicationErrorEventArgs> errorEvent;

        protected void OnProgress(ProgressEventArgs args)
        {
            // Copies the delegate first, so a concurrent unsubscribe cannot leave it null between
            // the check and the call.
            EventHandler<ProgressEventArgs> handler = this.progressEvent;
            if (handler != null)
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception ex)
                {
                    // A throwing subscriber is logged and swallowed so the raising code continues;
                    // subscribers after it in the invocation list are not called for this event.
                    this.log.LogError("Error in Progress event handler: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace);
                }
            }
        }

        protected void OnError(CommunicationErrorEventArgs args)
        {
            // Same pattern as OnProgress: a local copy of the delegate, and handler exceptions are
            // logged instead of rethrown.
            EventHandler<CommunicationErrorEventArgs> handler = this.errorEvent;
            if (handler != null)
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception ex)
                {
                    this.log.LogError("Error in Error event handler: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace);
                }
            }
        }
        #endregion

        /// <summary>
        /// Marks the channel so that later Listen calls return null at once. In this base
        /// implementation it neither ends a running Listen loop nor closes the data source. Reading
        /// LastErrorMessage afterwards throws ObjectDisposedException, because the ThreadLocal is
        /// disposed.
        /// </summary>
        public virtual void Dispose()
        {
            this.disposed = true;
            this.lastErrorMessage.Dispose();
        }

        protected abstract bool Connect(bool force);

        protected abstract bool EnsureConnected();

        /// <summary>
        /// Sets up DataSource.
        /// </summary>
        /// <param name="context"> Buildup context. </param>
        /// <param name="dataSource"> Configured Data Source. </param>
        /// <param name="driveTable"> Configured Drive Table. </param>
        private void SetupDataSource(IContext context, out IDataSource dataSource, out IDataTable driveTable)
        {
            // The context value stored under the key named by DataSourceName is the data source
            // name; the table inside it is named after the channel.
            string dataSourceName = Convert.ToString(context[this.DataSourceName]);
            string tableName = context.Name;

            var schemaService = (ISchemaService)context.GetService(typeof(ISchemaService));
            var dataService = (IDataService)context.GetService(typeof(IDataService));

            // The embedded schema is registered for every table of the data source, using the name
            // plus ".*", before the data source and table are opened.
            using (Stream stream = GetType().Assembly.GetManifestResourceStream(this.SchemaResourceName))
            {
                var reader = new StreamReader(stream);
                schemaService.RegisterSchema(dataSourceName + ".*", reader.ReadToEnd());
            }

            dataSource = dataService.GetDataSource(dataSourceName);
            driveTable = dataSource.GetTable(tableName);

            //// Ensure that the target directory exists
            var configService = (IConfigurationManager)context.GetService(typeof(IConfigurationManager));
            // The folder is made absolute and created if absent, so the later File calls on the
            // batch file can rely on it existing.
            this.dataFolder = Convert.ToString(configService[DataFolder]);
            this.dataFolder = FileUtils.GetAbsolutePath(this.dataFolder);
            FileUtils.EnsureDirectory(this.dataFolder);
        }

        private void SetupBaseSettings(IContext context)
        {
            // The invariant culture parses "1.5" as 1.5 whatever the machine locale; 1.5 minutes
            // then becomes 90000 ms.
            double intervalMinutes = Convert.ToDouble(context[CheckIntervalSetting], CultureInfo.InvariantCulture);
            this.checkInterval = (int)TimeSpan.FromMinutes(intervalMinutes).TotalMilliseconds;
        }

        private void SetupLogger(IContext context, out ILog log)
        {
            var logService = (ILogService)context.GetService(typeof(ILogService));
            // The log is returned through an out parameter, so the constructor can assign the
            // readonly field through this helper.
            log = logService.GetLog(context, null);
        }

        /// <summary>
        /// Blocks until a non-empty batch of addresses is available and returns it, or returns null
        /// once stopped or disposed. A caller that has processed a batch calls Listen again, and
        /// that re-entry lets BeforeListening discard the buffered batch file.
        /// </summary>
        public string[] Listen()
        {
            if (this.disposed)
            {
                this.log.LogInfo("Listening disposed channel {0}.", this.ID);
                this.log.LogInfo("{0} channel stopped.", this.ID);
                return null;
            }

            // Re-entry while still marked as listening means the previous batch was returned and
            // taken, so an already started channel is treated as populated.
            if (this.started && !this.hasData && this.listening == 1)
            {
                this.log.LogInfo("{0} channel {1} extracted metadata.", this.ID, this.Account);
                this.hasData = true;
                this.hasWait = false;
            }

            // Runs before listening is set to 1, so it sees the value left by the previous call: 1
            // after a returned batch, 0 on a first call or after StopListen.
            this.BeforeListening();

            Interlocked.Exchange(ref this.listening, 1);

            // StopListen sets listening to 0, which ends the loop at its next check.
            while (this.listening == 1)
            {
                try
                {
                    lock (this.lockSync)
                    {
                        this.CheckPopulateInProcess();

                        string[] result = this.GetNewMessages();
                        if (result != null && result.Length > 0)
                        {
                            return result;
                        }

                        // An empty scan after a start with no populate error means the table now
                        // reflects the source.
                        if (this.started && !this.populateError && !this.hasData)
                        {
                            this.log.LogInfo("{0} channel {1} extracted metadata.", this.ID, this.Account);
                            this.hasData = true;
                            this.hasWait = false;
                        }
                    }

                    // On the first pass (not started, or no wait handle yet) the event is created
                    // and the table is populated immediately instead of waiting.
                    if (!this.started || this.waitHandle == null)
                    {
                        if (this.waitHandle == null)
                        {
                            this.waitHandle = new AutoResetEvent(false);
                        }

                        this.PopulateDriveTable();
                    }
                    else if (!this.waitHandle.WaitOne(this.checkInterval, false))
                    {
                        // No signal within checkInterval ms: poll by repopulating the table.
                        this.PopulateDriveTable();
                    }
                    else if (this.listening == 1)
                    {
                        // Signalled while still listening: handle a pushed change. A signal from
                        // StopListen leaves listening at 0 instead, so the loop simply ends.
                        this.ProcessChangeNotification();
                    }
                }
                catch (Exception ex)
                {
                    // Errors do not end the loop; the half-second pause keeps a persistent failure
                    // from spinning the thread.
                    this.log.LogError("Error in Listen: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace);
                    Thread.Sleep(500);
                }
            }

            // Reached only after stopping; it flushes the data source if the table lock can be
            // taken.
            this.AfterListening();
            this.log.LogInfo("{0} channel stopped.", this.ID);
            return null;
        }

        /// <summary>
        /// Checks whether it is unfinished PopulateDriveTable task.
        /// </summary>
        protected virtual void CheckPopulateInProcess()
        {
        }

        /// <summary>
        /// Resolves one address from a batch into a reply: a path array for queries, or a
        /// SimpleMessage describing a folder, a file attachment, a move or rename, a delete or a
        /// copy. Any exception is logged and yields null.
        /// </summary>
        public virtual object Receive(string addressStr)
        {
            try
            {
                // Leading separators are dropped, so "/a/b" and "a/b" are parsed the same way.
                addressStr = addressStr.TrimStart(MessageAddress.PathSeparator);
                var address = new MessageAddress(addressStr);

                if (address.IsQuery)
                {
                    // Before any data exists, a query first populates only the requested subtree.
                    if (!this.hasData)
                    {
                        this.PopulateDriveTable(address.ResourceAddress);
                    }

                    string parameter;
                    bool isRecursive = false;
                    // IsRecursive is matched case-insensitively, so "TRUE" selects the full
                    // descendant list; any other value lists only immediate subfolders.
                    if (address.Parameters.TryGetValue("IsRecursive", out parameter) && string.Compare(parameter, "true", true) == 0)
                    {
                        isRecursive = true;
                    }

                    if (isRecursive)
                    {
                        return this.SelectChildren(address.ResourceAddress);
                    }

                    return this.SelectSubFolders(address.ResourceAddress);
                }

                var message = new SimpleMessage();
                if (address.IsMoveOrRename)
                {
                    // A move or rename is sent only when its target is already in the table.
                    if (this.ItemExists(address.NewResourceAddress))
                    {
                        message.From = address.ResourceAddress;
                        message.To = address.NewName;
                        message.Command = address.Command;

                        return message;
                    }

                    this.log.LogInfo("Can't receive renaming '{0}': target file does not exists.", addressStr);

                    // If neither source nor target is in the table, the command is switched to
                    // Delete; otherwise the address continues to the checks below.
                    if (!this.ItemExists(address.ResourceAddress))
                    {
                        address.Command = "Delete";
                    }
                }

                if (address.IsDelete)
                {
                    // A delete is confirmed only when the path is no longer in the table.
                    if (!this.ItemExists(address.ResourceAddress))
                    {
                        message.From = address.ResourceAddress;
                        message.Command = address.Command;
                        return message;
                    }

                    this.log.LogInfo("Can't receive deleted file '{0}': target has been recreated.", addressStr);
                    // The path was recreated, so a Copy message without From is returned instead
                    // of the delete.
                    message.Command = "Copy";
                    return message;
                }

                if (this.ItemExists(address.ResourceAddress))
                {
                    // A folder needs no content; the message carries only its path.
                    if (address.IsFolder)
                    {
                        message.From = address.ResourceAddress;
                    }
                    else
                    {
                        // A null attachment means the file could not be read; GetNewName may offer
                        // another path, and Receive then calls itself on that path.
                        MessageAttachment attachment = this.ReceiveFile(addressStr);
                        if (attachment == null)
                        {
                            string newPath = this.GetNewName(addressStr, true);
                            // No alternative, or the same path, ends as a delete instead of
                            // recursing on the same address. With the default GetNewName, which
                            // returns its input, this branch always yields a delete.
                            if (string.IsNullOrEmpty(newPath) || newPath == addressStr)
                            {
                                message.From = addressStr;
                                message.Command = "Delete";
                                this.log.LogInfo("Can't receive file '{0}': file does not exists.", addressStr);
                            }
                            else
                            {
                                this.log.LogInfo("Receiving file '{0}' with the new name: {1}", addressStr, newPath);
                                return this.Receive(newPath);
                            }
                        }
                        else if (attachment.Content != null)
                        {
                            // An attachment with null content leaves the message empty; otherwise
                            // From is the containing folder and the attachment is named after the
                            // file.
                            message.From = MessageAddress.GetFolderName(addressStr);
                            attachment.FileName = MessageAddress.GetFileName(addressStr);
                            message.Attachments.Add(attachment);
                        }
                    }
                }
                else
                {
                    // The item is absent from the table; a disconnected channel returns null
                    // rather than a delete message.
                    if (!this.IsConnected)
                    {
                        this.log.LogError("Error in Receive: Not Connected.");
                        return null;
                    }

                    // filesOnly is false here, so GetNewName may also redirect folder paths.
                    string newPath = this.GetNewName(addressStr, false);
                    if (string.IsNullOrEmpty(newPath) || newPath == addressStr)
                    {
                        message.From = addressStr;
                        message.Command = "Delete";
                        this.log.LogInfo("Can't receive file '{0}': item does not exists.", addressStr);
                    }
                    else
                    {
                        this.log.LogInfo("Receiving file '{0}' with the new name: {1}", addressStr, newPath);
                        return this.Receive(newPath);
                    }
                }

                return message;
            }
            catch (Exception ex)
            {
                this.log.LogError("Error in Receive: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Maps the address to its internal form and checks only the drive table, not the source.
        /// </summary>
        protected virtual bool ItemExists(string addressStr)
        {
            addressStr = this.GetInternalAddress(addressStr);
            IDataRow row;
            lock (this.lockDriveTable)
            {
                row = this.driveTable.Find(addressStr);
            }

            return row != null;
        }

        /// <summary>
        /// Retrieves a path that is backed off if target file exists.
        /// </summary>
        /// <param name="path">
        /// File path.
        /// </param>
        /// <param name="filesOnly">
        /// It looks for an alternative only to the file.
        /// </param>
        /// <returns>
        /// Changed path.
        /// </returns>
        protected virtual string GetNewName(string path, bool filesOnly)
        {
            return path;
        }

        /// <summary>
        /// Microsoft Outlook Address to convert to an internal Address.
        /// </summary>
        /// <param name="address"> Microsoft Outlook Address. </param>
        /// <returns> Summarizes Table Address or attributes, depending on Microsoft Outlook Address. </returns>
        protected virtual string GetInternalAddress(string address)
        {
            return address;
        }

        /// <summary>
        /// Summarizes the Address Table to convert to Microsoft Outlook Address.
        /// </summary>
        /// <param name="address"> Summarizes Table Address or attributes, depending on Microsoft Outlook Address. </param>
        /// <returns> Microsoft Outlook Address. </returns>
        protected virtual string GetExternalAddress(string address)
        {
            return address;
        }

        /// <summary>
        /// Maps one folder-name segment for SelectSubFolders; the default leaves it unchanged.
        /// </summary>
        protected virtual string RewritePartToExternal(string name)
        {
            return name;
        }

        /// <summary>
        /// Returns every descendant of parentPath in external form, skipping the root row; an empty
        /// or separator-only parent returns all other rows. The prefix match here is
        /// case-sensitive, unlike in SelectSubFolders.
        /// </summary>
        private string[] SelectChildren(string parentPath)
        {
            if (string.IsNullOrEmpty(parentPath) || parentPath == MessageAddress.PathSeparator.ToString())
            {
                parentPath = string.Empty;
            }
            else
            {
                // Trimming and re-appending one separator turns "/a/b" or "a/b/" into the prefix
                // "a/b/" (taking / as the separator), so a sibling such as "a/bc" is not matched.
                parentPath = this.GetInternalAddress(parentPath.Trim(MessageAddress.PathSeparator) + MessageAddress.PathSeparator);
            }

            var nodes = new List<string>();
            lock (this.lockDriveTable)
            {
                foreach (IDataRow row in this.driveTable)
                {
                    string path = Convert.ToString(row[PathFieldIndex]);
                    if (path == MessageAddress.PathSeparator.ToString())
                    {
                        continue;
                    }

                    if (parentPath == string.Empty || path.StartsWith(parentPath))
                    {
                        nodes.Add(this.GetExternalAddress(path));
                    }
                }
            }

            return nodes.ToArray();
        }

        /// <summary>
        /// Lists the names of folders directly under parentPath; files and deeper levels are left
        /// out.
        /// </summary>
        private string[] SelectSubFolders(string parentPath)
        {
            if (string.IsNullOrEmpty(parentPath) || parentPath == MessageAddress.PathSeparator.ToString())
            {
                parentPath = string.Empty;
            }
            else
            {
                parentPath = this.GetInternalAddress(parentPath.Trim(MessageAddress.PathSeparator) + MessageAddress.PathSeparator);
            }

            int parentPathLength = parentPath.Length;
            var nodes = new List<string>();
            lock (this.lockDriveTable)
            {
                foreach (IDataRow row in this.driveTable)
                {
                    string path = Convert.ToString(row[PathFieldIndex]);
                    // Rows no longer than the prefix, including the parent row itself, are
                    // skipped.
                    if (path.Length <= parentPathLength)
                    {
                        continue;
                    }

                    if (parentPathLength > 0 && !path.StartsWith(parentPath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue;
                    }

                    // Only a remainder whose single separator is its last character is a direct
                    // child folder. With / as the separator and the prefix "Docs/":
                    // "Docs/Reports/" leaves "Reports/" and adds "Reports", while
                    // "Docs/Reports/a.txt" and "Docs/a.txt" are skipped.
                    string name = path.Substring(parentPathLength);
                    int separatorIndex = name.IndexOf(MessageAddress.PathSeparator);
                    int length = name.Length;
                    if (separatorIndex < 0 || separatorIndex >= length - 1)
                    {
                        if (separatorIndex == length - 1 && separatorIndex > 0)
                        {
                            nodes.Add(this.RewritePartToExternal(name.Substring(0, length - 1)));
                        }
                    }
                }
            }

            return nodes.ToArray();
        }

        /// <summary>
        /// Reads a file for Receive, which treats a null result as a file it could not read.
        /// </summary>
        protected abstract MessageAttachment ReceiveFile(string addressStr);

        public abstract bool Send(object source, string addressStr);

        /// <summary>
        /// Called by Listen when the wait handle is signalled while still listening; the default
        /// does nothing.
        /// </summary>
        protected virtual void ProcessChangeNotification()
        {
        }

        #region Change monitoring

        /// <summary>
        /// Populates a single subtree, used by a Receive query before any data exists; the default
        /// does nothing.
        /// </summary>
        protected virtual void PopulateDriveTable(string parentPath)
        {
        }

        /// <summary>
        /// Full population of the table, called by Listen on the first pass and after each
        /// checkInterval timeout; Listen ignores the returned value.
        /// </summary>
        protected abstract bool PopulateDriveTable();
    
        /// <summary>
        /// Извлекает версию записи.
        /// </summary>
        /// <param name="row">
        /// Строка.
        /// </param>
        /// <returns>
        /// Версия.
        /// </returns>
        protected abstract int GetVersionFromRow(IDataRow row);

        /// <summary>
        /// Задает версию записи.
        /// </summary>
        /// <param name="row">
        /// Строка.
        /// </param>
        /// <param name="version">
        /// Версия.
        /// </param>
        protected abstract void SetVersionToRow(IDataRow row, int version);

        /// <summary>
        /// Задает пустые значения для полей в записи.
        /// </summary>
        /// <param name="row">
        /// Строка.
        /// </param>
        protected abstract void EmptyItem(IDataRow row);

        /// <summary>
        /// Selects all new records in repository in tables DriveTable.
        /// </summary>
        /// <returns>
        /// New addresses.
        /// </returns>
        protected virtual string[] GetNewMessages()
        {
            // The table lock is held for the whole scan, including file access, so other table
            // readers wait until the batch is built.
            lock (this.lockDriveTable)
            {
                var addresses = new List<string>();

                var deletedRows = new List<IDataRow>();
                var existRows = new List<IDataRow>();
                var renamedAddresses = new List<string>();

                //// Проверяем сохраненные на диски пути
                string filePath = Path.Combine(this.dataFolder, Path.ChangeExtension(this.name, ".txt"));
                try
                {
                    // A non-empty batch file means the previous batch was not followed by a new
                    // Listen call. It is returned again unchanged, without rescanning the table.
                    if (File.Exists(filePath))
                    {
                        var addressesCache = File.ReadAllLines(filePath, Encoding.UTF8);
                        if (addressesCache != null && addressesCache.Length > 0)
                        {
                            this.log.LogInfo("Return buffered messages from {0} channel.", this.ID);
                            return addressesCache;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read failure is logged and the table is scanned instead.
                    this.log.LogError("Error in GetNewMessages: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace);
                }

                IDataRow rootRow = null;
                foreach (IDataRow row in this.driveTable)
                {
                    // Stopping during the scan returns null before any row has been changed.
                    if (this.listening != 1)
                    {
                        return null;
                    }

                    int rowVersion = this.GetVersionFromRow(row);
                    // Rows stamped with the current version are unchanged; rows whose version is
                    // -100 are also skipped.
                    if (rowVersion == this.tableVersion || rowVersion == -100)
                    {
                        continue;
                    }

                    string path = Convert.ToString(row[PathFieldIndex]);
                    // The root row is not reported; it is only restamped after the loop.
                    if (path.Length == 1 && path[0] == MessageAddress.PathSeparator)
                    {
                        rootRow = row;
                        continue;
                    }

                    // A row behind the current version was not refreshed by the last population,
                    // so it is reported as a Delete address unless population failed. Example:
                    // with tableVersion 5, a row at 4 becomes a delete and a row at 6 becomes an
                    // update.
                    if (rowVersion < this.tableVersion)
                    {
                        if (this.populateError)
                        {
                            continue;
                        }

                        deletedRows.Add(row);

                        var address = new MessageAddress(path, "Delete");
                        path = address.ToString();
                    }
                    else
                    {
                        existRows.Add(row);
                    }

                    addresses.Add(this.GetExternalAddress(path));
                }

                if (rootRow != null)
                {
                    this.SetVersionToRow(rootRow, this.tableVersion);
                    this.driveTable.Update(rootRow);
                }

                // Deleted rows are removed only after the loop, so the table is not changed while
                // it is being enumerated.
                if (!this.populateError)
                {
                    foreach (IDataRow row in deletedRows)
                    {
                        this.driveTable.Delete(row);
                    }
                }

                // lastIndex counts the rows already restamped, so an interruption can undo exactly
                // those.
                int lastIndex = 0;
                foreach (IDataRow row in existRows)
                {
                    if (this.listening != 1)
                    {
                        break; //// Вернемся на верх
                    }

                    this.SetVersionToRow(row, this.tableVersion);
                    this.driveTable.Update(row);
                    lastIndex++;
                }

                // Interrupted: the rows already restamped go to tableVersion + 1, so the next scan
                // reports them again, while deleted rows stay deleted. Example: tableVersion 5
                // with three updates at 6, stopped after two, leaves all three at 6.
                if (this.listening != 1)
                {
                    int newVersion = this.tableVersion + 1;
                    foreach (IDataRow newRow in existRows)
                    {
                        if (lastIndex <= 0)
                        {
                            break;
                        }

                        this.SetVersionToRow(newRow, newVersion);
                        this.driveTable.Update(newRow);
                        lastIndex--;
                    }

                    return null; //// Вернемся на верх
                }

                //// Фиксируем переименованные
                renamedAddresses.AddRange(this.renamed);
                // Renamed addresses join this batch and are cleared, so each is sent once.
                this.renamed.Clear();

                // Sorting ascending and then reversing puts longer paths ahead of their prefix
                // (with / as separator, "a/x" comes before "a/"); renamed entries are added at the
                // end.
                addresses.Sort();
                addresses.Reverse();
                addresses.AddRange(renamedAddresses);
                string[] result = addresses.ToArray();

                try
                {
                    // The batch is persisted before it is returned, so it survives a restart until
                    // the next Listen call deletes it; an empty batch removes any stale file.
                    if (result.Length > 0)
                    {
                        File.WriteAllLines(filePath, result, Encoding.UTF8);
                    }
                    else if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex)
                {
                    this.log.LogError("Error in GetNewMessages: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace);
                }

                // Writes the restamped and deleted rows to storage.
                this.dataSource.Flush();

                if (deletedRows.Count == 0 && existRows.Count == 0 && renamedAddresses.Count == 0)
                {
                    this.log.LogInfo("No changes on {0}.", this.ID);
                }
                else
                {
                    this.log.LogInfo("Get new messages on {0}: {1} item(s) to delete, {2} items(s) to update, {3} renamed item(s).", this.ID, deletedRows.Count, existRows.Count, renamedAddresses.Count);
                }

                return result;
            }
        }

        #region Service methods

        /// <summary>
        /// Deletes the batch file only when Listen is re-entered while still listening, that is,
        /// when the caller comes back after taking a batch. On a fresh start the file is kept and
        /// GetNewMessages replays it.
        /// </summary>
        protected virtual void BeforeListening()
        {
            try
            {
                if (this.listening == 1 && !this.disposed)
                {
                    string filePath = Path.Combine(this.dataFolder, Path.ChangeExtension(this.name, ".txt"));
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                this.log.LogError("Error in BeforeListening: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace);
            }
        }

        protected virtual void AfterListening()
        {
            try
            {
                // Waits at most 10 seconds for the table lock; if the lock stays busy, the flush
                // is skipped and nothing is logged.
                if (Monitor.TryEnter(this.lockDriveTable, TimeSpan.FromSeconds(10)))
                {
                    try
                    {
                        this.dataSource.Flush();
                    }
                    finally
                    {
                        Monitor.Exit(this.lockDriveTable);
                    }
                }
            }
            catch (Exception ex)
            {
                this.log.LogError("Error in AfterListening: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Usable from another thread: it clears the flag checked by Listen and GetNewMessages,
        /// then signals waitHandle so a pending wait ends at once. A second call only changes the
        /// log text.
        /// </summary>
        public void StopListen()
        {
            if (this.listening == 1)
            {
                this.log.LogInfo(string.Format("{0} channel stopping.", this.ID));
            }
            else
            {
                this.log.LogInfo(string.Format("{0} channel already stopping.", this.ID));
            }

            Interlocked.Exchange(ref this.listening, 0);
            if (this.waitHandle != null)
            {
                try
                {
                    this.waitHandle.Set();
                }
                catch (Exception ex)
                {
                    this.log.LogError("Error in StopListen: {0}:{1}", ex.GetType().Name, ex.Message);
                }
            }
        }

        #endregion

        #endregion

        #region Channel administration

        /// <summary>
        /// Empties the table and resets the version and flags. Because started becomes false, the
        /// next Listen pass repopulates immediately.
        /// </summary>
        public void Clear()
        {
            this.log.LogInfo("Clear drive table for {0} channel for: {1}.", this.ID, this.Account);

            lock (this.lockDriveTable)
            {
                this.driveTable.Clear();

                this.tableVersion = 0;
                this.hasData = false;
                this.started = false;
                this.hasWait = true;
            }
        }

        /// <summary>
        /// Makes the next scan report every current item again by moving rows at the current
        /// version to version + 1. Example: with tableVersion 3, rows at 3 become 4 and a row
        /// already at 4 stays there; GetNewMessages then lists both as updates.
        /// </summary>
        public void Reset()
        {
            this.log.LogInfo("Reset {0} channel for: {1}.", this.ID, this.Account);
            try
            {
                lock (this.lockDriveTable)
                {
                    int newVersion = this.tableVersion + 1;
                    foreach (IDataRow row in this.driveTable)
                    {
                        int version = this.GetVersionFromRow(row);

                        //// Мы не трогаем ни предыдущие, ни новые (не обработанные) записи
                        if (version == this.tableVersion)
                        {
                            this.SetVersionToRow(row, newVersion);
                            this.driveTable.Update(row);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.log.LogError("Error resetting '{3}' communication channel: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace, this.ID);
            }
        }

        /// <summary>
        /// Restores tableVersion after the table is loaded. With a root row, that row's version is
        /// used and older rows are raised to it, so they are not reported as deletes; without one,
        /// the highest row version is used. hasData is true only for a positive version, and
        /// hasWait is its opposite.
        /// </summary>
        protected void SetCurrentVersion()
        {
            lock (this.lockDriveTable)
            {
                string rootPath = MessageAddress.PathSeparator.ToString();
                IDataRow row = this.driveTable.Find(rootPath);

                if (row == null)
                {
                    this.DetectCurrentVersion();
                }
                else
                {
                    this.tableVersion = this.GetVersionFromRow(row);
                    foreach (IDataRow item in this.driveTable)
                    {
                        int version = this.GetVersionFromRow(item);
                        if (version < this.tableVersion)
                        {
                            this.SetVersionToRow(item, this.tableVersion);
                            this.driveTable.Update(item);
                        }
                    }
                }
            }

            this.hasData = this.tableVersion > 0;
            this.hasWait = !this.hasData;
        }

        /// <summary>
        /// Takes the maximum of tableVersion and all row versions, then stamps every row with it;
        /// rows at 2, 5 and 3 all end at 5. Runs inside the lock taken by SetCurrentVersion.
        /// </summary>
        private void DetectCurrentVersion()
        {
            foreach (IDataRow item in this.driveTable)
            {
                int version = this.GetVersionFromRow(item);
                if (version > this.tableVersion)
                {
                    this.tableVersion = version;
                }
            }

            foreach (IDataRow item in this.driveTable)
            {
                int version = this.GetVersionFromRow(item);
                if (version != this.tableVersion)
                {
                    this.SetVersionToRow(item, this.tableVersion);
                    this.driveTable.Update(item);
                }
            }
        }

        #endregion

        #endregion

        #region Non-public methods

        #region Service methods

        /// <summary>
        /// Ensures the root path row exists, clears its fields with EmptyItem and stamps it with
        /// the current version, so scans skip it as unchanged.
        /// </summary>
        protected void CreateOrUpdateRoot()
        {
            lock (this.lockDriveTable)
            {
                string rootPath = MessageAddress.PathSeparator.ToString();
                IDataRow row = this.driveTable.Find(rootPath);
                if (row == null)
                {
                    row = this.driveTable.Create(rootPath);
                    row[PathFieldIndex] = rootPath;
                }

                this.EmptyItem(row);
                this.SetVersionToRow(row, this.tableVersion);
                this.driveTable.Update(rootPath, row);
            }
        }

        /// <summary>
        /// Removes one row by key; a null or empty path is ignored.
        /// </summary>
        protected void DeletePathRow(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                lock (this.lockDriveTable)
                {
                    this.driveTable.Delete(path);
                }
            }
        }

        /// <summary>
        /// Removes every row whose path begins with the given text, so a prefix ending with the
        /// separator matches that folder and everything under it. Rows are collected first and
        /// deleted afterwards, so the table is not modified while it is enumerated.
        /// </summary>
        protected void DeletePathRows(string path)
        {
            lock (this.lockDriveTable)
            {
                var rows = new List<IDataRow>();
                foreach (IDataRow row in this.driveTable)
                {
                    string rowPath = Convert.ToString(row[PathFieldIndex]);
                    if (rowPath.StartsWith(path))
                    {
                        rows.Add(row);
                    }
                }

                foreach (IDataRow row in rows)
                {
                    this.driveTable.Delete(row);
                }
            }
        }

        #endregion

        #endregion
    }
}
