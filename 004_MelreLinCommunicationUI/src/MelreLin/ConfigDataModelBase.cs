/*
 * Holds one account's sync settings in memory and moves them to and from an XML config file.
 * ReadConfigFile loads the file, takes the first matching SkyDrive, FileSystem, CustomerService,
 * Communication and NetworkSettings nodes, and copies their attributes into protected fields.
 * SaveConfigFile reloads the file, writes those fields back through XmlDocumentHelper, and
 * finishes with SaveIfChanged. Each XPath is written with a Context segment, which SelectNodes
 * rewrites to the configured root node name. Virtual hooks for the timer, proxy detection, pause
 * state, ticket creation and root folder update are empty or field-backed here and are overridden
 * by ConfigDataModel.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;

namespace MelreLin
{
    /// <summary>
    /// Fields are protected so that subclasses, ReadConfigFile and CopyTo can assign them directly.
    /// Direct assignment bypasses the normalisation some setters apply, such as DriveLetter
    /// trimming and proxy URL completion.
    /// </summary>
    internal class ConfigDataModelBase
    {
        /// <summary>
        /// This segment appears in every XPath string below. FormatPath swaps it for rootNodeName,
        /// so with the one-argument constructor the paths are used exactly as written.
        /// </summary>
        private const string DefaultRootNodeName = "Context";

        /// <summary>
        /// Path of the XML file that is read and written. When the file does not exist,
        /// ReadConfigFile returns at once. SaveConfigFile also returns, but only after it has
        /// stopped the saving timer.
        /// </summary>
        protected readonly string serviceConfigFileName;
        /// <summary>
        /// Element name that replaces Context in each XPath. For example, "Service" turns
        /// configuration/Context/SkyDrive/add into configuration/Service/SkyDrive/add.
        /// </summary>
        protected readonly string rootNodeName;

        public ConfigDataModelBase(string serviceConfigFileName, string rootNodeName)
        {
            this.serviceConfigFileName = serviceConfigFileName;
            this.rootNodeName = rootNodeName;
        }

        /// <summary>
        /// Uses Context as the root node name, which makes FormatPath leave every path unchanged.
        /// </summary>
        public ConfigDataModelBase(string serviceConfigFileName)
        {
            this.serviceConfigFileName = serviceConfigFileName;
            this.rootNodeName = DefaultRootNodeName;
        }

        #region Properties of Base Application

        /// <summary>
        /// SkyDrive Login value. ReadConfigFile resets it to null before reading, so it stays null
        /// when the file has no SkyDrive add node. It must be non-empty, together with password,
        /// before SaveConfigFile asks for a customer ticket.
        /// </summary>
        protected string username;
        internal string Username
        {
            get { return this.username; }
            set { this.username = value; }
        }

        /// <summary>
        /// Result of CryptographyHelpers.Decode applied to the SkyDrive Password attribute.
        /// </summary>
        protected string password;
        internal string Password
        {
            get { return this.password; }
            set { this.password = value; }
        }
        /// <summary>
        /// Set true by ReadConfigFile when Decode returned the attribute text unchanged and that
        /// text is non-empty. When it is true, SaveConfigFile stores password as is instead of
        /// passing it through Encode.
        /// </summary>
        protected bool passwordEncoded;
        internal bool PasswordEncoded
        {
            get { return this.passwordEncoded; }
            set { this.passwordEncoded = value; }
        }

        /// <summary>
        /// Decoded AppPassword attribute. It follows the same read and save scheme as password.
        /// </summary>
        protected string apppassword;
        internal string AppPassword
        {
            get { return this.apppassword; }
            set { this.apppassword = value; }
        }
        /// <summary>
        /// Flag for apppassword, derived the same way as passwordEncoded and used the same way on
        /// save.
        /// </summary>
        protected bool apppasswordEncoded;
        internal bool AppPasswordEncoded
        {
            get { return this.apppasswordEncoded; }
            set { this.apppasswordEncoded = value; }
        }

        /// <summary>
        /// Decoded State attribute of the SkyDrive node. It is read and saved with the same scheme
        /// as password.
        /// </summary>
        protected string state;
        internal string State
        {
            get { return this.state; }
            set { this.state = value; }
        }
        protected bool stateEncoded;
        internal bool StateEncoded
        {
            get { return this.stateEncoded; }
            set { this.stateEncoded = value; }
        }

        /// <summary>
        /// RootFolder attribute as read. UpdateRootFolder runs right after the read and may replace
        /// it with a full path.
        /// </summary>
        protected string rootFolder;
        internal string RootFolder
        {
            get { return this.rootFolder; }
            set { this.rootFolder = value; }
        }

        /// <summary>
        /// Resolved through FileUtils.GetAbsolutePath on each access; the result is not cached.
        /// </summary>
        internal string RootFolderPath { get { return FileUtils.GetAbsolutePath(this.rootFolder); } }

        /// <summary>
        /// Last path segment with trailing slashes ignored. Example: "C:\Data\Sync\" trims to
        /// "C:\Data\Sync" and gives "Sync". For "C:\" the trimmed "C:" has no file name part, so
        /// the full rootFolder is returned instead.
        /// </summary>
        internal string RootFolderName
        {
            get
            {
                var name = Path.GetFileName(this.rootFolder.TrimEnd(new[] { '/', '\\' }));
                if (String.IsNullOrEmpty(name))
                    name = this.rootFolder;
                return name;
            }
        }

        /// <summary>
        /// The setter trims surrounding whitespace and keeps null as null. ReadConfigFile writes
        /// the field directly, so a value read from the file is not trimmed.
        /// </summary>
        protected string driveLetter;
        internal string DriveLetter
        {
            get { return this.driveLetter; }
            set
            {
                if (value != null)
                    value = value.Trim();
                this.driveLetter = value;
            }
        }

        // Proxy

        protected string proxyAddress;
        /// <summary>
        /// Read-only view. The value comes either unchanged from the NetworkSettings ProxyAddress
        /// attribute or in normalised form from the ProxyAddressHostAndPort setter and DetectProxy
        /// overrides.
        /// </summary>
        internal string ProxyAddress
        {
            get { return this.proxyAddress; }
        }
        /// <summary>
        /// The getter returns only the host and port of the stored URL, dropping the scheme and
        /// path. The setter accepts a bare host:port and builds a full URL from it.
        /// </summary>
        internal string ProxyAddressHostAndPort
        {
            get
            {
                // A null or empty address is returned as is, so it never reaches the Uri
                // constructor.
                if (String.IsNullOrEmpty(this.proxyAddress))
                    return this.proxyAddress;
                var uri = new Uri(this.proxyAddress);
                return uri.GetComponents(UriComponents.HostAndPort, UriFormat.SafeUnescaped);
            }
            set
            {
                // Trims first, so input made only of whitespace is stored as an empty string,
                // meaning no proxy.
                value = value.Trim();
                if (String.IsNullOrEmpty(value))
                {
                    proxyAddress = value;
                    return;
                }

                if (!value.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) &&
                    !value.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                    value = "http://" + value;

                if (!value.EndsWith("/"))
                    value += "/";

                this.proxyAddress = value;
            }
        }

        /// <summary>
        /// Read from ProxyUsername. It is null when the attribute is missing, and SaveConfigFile
        /// removes the attribute when this is null or empty.
        /// </summary>
        protected string proxyUsername;
        internal string ProxyUsername
        {
            get { return this.proxyUsername; }
            set { this.proxyUsername = value; }
        }

        /// <summary>
        /// Decoded ProxyPassword attribute, read with the same scheme as the SkyDrive password.
        /// </summary>
        protected string proxyPassword;
        internal string ProxyPassword
        {
            get { return this.proxyPassword; }
            set { this.proxyPassword = value; }
        }
        /// <summary>
        /// Flag for proxyPassword, set like passwordEncoded. It decides whether the save writes the
        /// value as is or encodes it.
        /// </summary>
        protected bool proxyPasswordEncoded;
        internal bool ProxyPasswordEncoded
        {
            get { return this.proxyPasswordEncoded; }
            set { this.proxyPasswordEncoded = value; }
        }

        /// <summary>
        /// ReadConfigFile treats a missing AutoDetectProxy attribute as true. While it is set, a
        /// DetectProxy override may replace proxyAddress.
        /// </summary>
        protected bool autoDetectProxy;
        internal bool AutoDetectProxy
        {
            get { return this.autoDetectProxy; }
            set { this.autoDetectProxy = value; }
        }

        // SkyDrive Filter

        protected string skyDriveFirstRunFilter;
        /// <summary>
        /// Read as an empty string when the FirstRunFilter attribute is missing, rather than
        /// keeping the previous value.
        /// </summary>
        internal string SkyDriveFirstRunFilter
        {
            get { return this.skyDriveFirstRunFilter; }
            set { this.skyDriveFirstRunFilter = value; }
        }

        protected bool skyDriveCombineFirstRunFilter;
        /// <summary>
        /// Defaults to true when the attribute is missing or empty.
        /// </summary>
        internal bool SkyDriveCombineFirstRunFilter
        {
            get { return this.skyDriveCombineFirstRunFilter; }
            set { this.skyDriveCombineFirstRunFilter = value; }
        }

        protected string skyDriveFilter;
        /// <summary>
        /// Read as an empty string when the Filter attribute is missing.
        /// </summary>
        internal string SkyDriveFilter
        {
            get { return this.skyDriveFilter; }
            set { this.skyDriveFilter = value; }
        }

        // End of SkyDrive Filter

        protected string fileSystemUsername;
        /// <summary>
        /// FileSystem Login value. ReadConfigFile resets it to null first, so it stays null when
        /// there is no FileSystem add node.
        /// </summary>
        internal string FileSystemUsername
        {
            get { return this.fileSystemUsername; }
            set { this.fileSystemUsername = value; }
        }

        protected string fileSystemPassword;
        /// <summary>
        /// Decoded FileSystem Password attribute, read with the same scheme as the SkyDrive
        /// password.
        /// </summary>
        internal string FileSystemPassword
        {
            get { return this.fileSystemPassword; }
            set { this.fileSystemPassword = value; }
        }
        /// <summary>
        /// Flag for fileSystemPassword; it controls whether the save stores the value as is or
        /// passes it through Encode.
        /// </summary>
        protected bool fileSystemPasswordEncoded;

        internal bool FileSystemPasswordEncoded
        {
            get { return this.fileSystemPasswordEncoded; }
            set { this.fileSystemPasswordEncoded = value; }
        }

        // FileSystem Filter

        protected string fileSystemFirstRunFilter;

        /// <summary>
        /// Read as an empty string when the FileSystem FirstRunFilter attribute is missing.
        /// </summary>
        internal string FileSystemFirstRunFilter
        {
            get { return this.fileSystemFirstRunFilter; }
            set { this.fileSystemFirstRunFilter = value; }
        }

        protected bool fileSystemCombineFirstRunFilter;

        /// <summary>
        /// Defaults to true when the attribute is missing or empty.
        /// </summary>
        internal bool FileSystemCombineFirstRunFilter
        {
            get { return this.fileSystemCombineFirstRunFilter; }
            set { this.fileSystemCombineFirstRunFilter = value; }
        }

        protected bool fileSystemLongPath;

        /// <summary>
        /// Defaults to false when the LongPath attribute is missing or empty.
        /// </summary>
        internal bool FileSystemLongPath
        {
            get { return this.fileSystemLongPath; }
            set { this.fileSystemLongPath = value; }
        }

        protected bool fileSystemHiddenFiles;

        /// <summary>
        /// Defaults to false when the HiddenFiles attribute is missing or empty.
        /// </summary>
        internal bool FileSystemHiddenFiles
        {
            get { return this.fileSystemHiddenFiles; }
            set { this.fileSystemHiddenFiles = value; }
        }

        protected string fileSystemFilter;
        /// <summary>
        /// Read as an empty string when the FileSystem Filter attribute is missing.
        /// </summary>
        internal string FileSystemFilter
        {
            get { return this.fileSystemFilter; }
            set { this.fileSystemFilter = value; }
        }

        // End of FileSystem Filter

        protected bool autoRunOption;
        /// <summary>
        /// Neither ReadConfigFile nor SaveConfigFile reads or writes this field; only CopyTo
        /// carries it.
        /// </summary>
        internal bool AutoRunOption
        {
            get { return this.autoRunOption; }
            set { this.autoRunOption = value; }
        }

        protected string customerTicket;
        /// <summary>
        /// Cached ticket from the CustomerService node. SaveConfigFile compares a newly created
        /// ticket with it to decide whether Created is restamped and updateAccountInfo is set.
        /// </summary>
        internal string CustomerTicket
        {
            get { return this.customerTicket; }
        }

        /// <summary>
        /// Text of the Created attribute. It is replaced with the current local time only when a
        /// different ticket is obtained.
        /// </summary>
        protected string created;
        /// <summary>
        /// Set true by SaveConfigFile when a newly created ticket differs from the cached one. The
        /// ConfigDataModel override resets it before saving and checks it afterwards.
        /// </summary>
        protected bool updateAccountInfo;

        /// <summary>
        /// fileName attribute of the single nested NLog target. It stays unchanged when the XPath
        /// matches zero nodes or more than one.
        /// </summary>
        protected string logFile;
        internal string LogFile
        {
            get { return this.logFile; }
        }
        /// <summary>
        /// archiveFileName attribute of the same nested target, read under the same single-match
        /// rule.
        /// </summary>
        protected string archiveLogFileTemplate;
        internal string ArchiveLogFileTemplate
        {
            get { return this.archiveLogFileTemplate; }
        }

        #endregion // Properties of Base Application

        #region Paths

        /// <summary>
        /// Overload for the nlog-prefixed paths. The manager must already have the nlog prefix
        /// registered, otherwise the prefix cannot be resolved.
        /// </summary>
        protected internal XmlNodeList SelectNodes(XmlDocument doc, string pathFormat, XmlNamespaceManager mgr)
        {
            pathFormat = FormatPath(pathFormat);
            return doc.SelectNodes(pathFormat, mgr);
        }

        /// <summary>
        /// Overload for paths that have no namespace prefixes.
        /// </summary>
        protected internal XmlNodeList SelectNodes(XmlDocument doc, string pathFormat)
        {
            pathFormat = FormatPath(pathFormat);
            return doc.SelectNodes(pathFormat);
        }

        /// <summary>
        /// Replaces every occurrence of "/Context/". A Context segment that is not surrounded by
        /// slashes, such as a leading "Context/", is left as written.
        /// </summary>
        private string FormatPath(string pathFormat)
        {
            return pathFormat.Replace("/" + DefaultRootNodeName + "/", "/" + rootNodeName + "/");
        }

        #endregion // Paths

        #region Properties of Base Applications

        /// <summary>
        /// Loads settings from XML.
        /// </summary>
        internal virtual void ReadConfigFile()
        {
            // A missing file leaves every field at its current value.
            if (!File.Exists(this.serviceConfigFileName))
                return;

            XmlDocument doc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities that the file
            // refers to.
            doc.XmlResolver = null;
            doc.Load(this.serviceConfigFileName);

            // Maps the nlog prefix to the NLog schema namespace so the XPath below can match
            // elements in that namespace.
            XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
            manager.AddNamespace("nlog", "http://www.nlog-project.org/schemas/NLog.xsd");

            XmlNodeList logFileNodes = SelectNodes(doc, "configuration/Context/nlog:nlog/nlog:targets/nlog:target/nlog:target", manager);

            // Exactly one match is required. With zero or several nested targets, the cached log
            // paths stay as they were.
            if (logFileNodes.Count == 1)
            {
                XmlNode logFileNode = logFileNodes[0];

                XmlAttribute logFileAttr = logFileNode.Attributes["fileName"];
                XmlAttribute archiveLogFileAttr = logFileNode.Attributes["archiveFileName"];

                if (logFileAttr != null)
                    this.logFile = logFileAttr.Value;
                if (archiveLogFileAttr != null)
                    this.archiveLogFileTemplate = archiveLogFileAttr.Value;
            }

            // SkyDrive node

            username = null;
            // Clearing credentials before the lookup means that a file without a SkyDrive add node
            // yields null username, password, apppassword and state. The Encoded flags are not
            // reset here.
            password = null;
            apppassword = null;
            state = null;

            XmlNodeList skyDriveNodes = SelectNodes(doc, "configuration/Context/SkyDrive/add");

            // Only the first add element is used; any later ones are ignored.
            if (skyDriveNodes.Count > 0)
            {
                XmlNode skyDriveNode = skyDriveNodes[0];

                XmlAttribute usernameAttr = skyDriveNode.Attributes["Login"];
                if (usernameAttr != null)
                    this.username = usernameAttr.Value;

                XmlAttribute passwordAttr = skyDriveNode.Attributes["Password"];
                if (passwordAttr != null)
                {
                    this.password = passwordAttr.Value;
                    // Decode runs on the raw attribute, and comparing its result with that raw
                    // text sets the flag. Example: for the attribute "abc", a Decode result of
                    // "abc" gives true and any other result gives false.
                    this.password = CryptographyHelpers.Decode(this.password);

                    this.passwordEncoded = (this.password == passwordAttr.Value);
                    // An empty decoded value never counts as encoded.
                    if (String.IsNullOrEmpty(this.password))
                        this.passwordEncoded = false;
                }
                else
                {
                    // A missing attribute leaves password at null with the flag false.
                    this.passwordEncoded = false;
                }

                XmlAttribute appPasswordAttr = skyDriveNode.Attributes["AppPassword"];
                if (appPasswordAttr != null)
                {
                    this.apppassword = appPasswordAttr.Value;
                    this.apppassword = CryptographyHelpers.Decode(this.apppassword);

                    this.apppasswordEncoded = (this.apppassword == appPasswordAttr.Value);
                    if (String.IsNullOrEmpty(this.apppassword))
                        this.apppasswordEncoded = false;
                }
                else
                {
                    this.apppasswordEncoded = false;
                }

                XmlAttribute stateAttr = skyDriveNode.Attributes["State"];
                if (stateAttr != null)
                {
                    this.state = stateAttr.Value;
                    this.state = CryptographyHelpers.Decode(this.state);
                    this.stateEncoded = (this.state == stateAttr.Value);
                    if (String.IsNullOrEmpty(this.state))
                        this.stateEncoded = false;
                }
                else
                {
                    this.stateEncoded = false;
                }

                // SkyDrive Filter

                var firstRunFilterAttr = skyDriveNode.Attributes["FirstRunFilter"];
                // Reset before the lookup so that a missing attribute clears any earlier value.
                this.skyDriveFirstRunFilter = "";
                if (firstRunFilterAttr != null)
                    this.skyDriveFirstRunFilter = firstRunFilterAttr.Value;

                var combineFirstRunFilterAttr = skyDriveNode.Attributes["CombineFirstRunFilter"];
                // A present, non-empty value goes through Convert.ToBoolean. It accepts True or
                // False in any case and throws FormatException for other text, which ends the read
                // at that point.
                this.skyDriveCombineFirstRunFilter = true;
                if (combineFirstRunFilterAttr != null && !String.IsNullOrEmpty(combineFirstRunFilterAttr.Value))
                    this.skyDriveCombineFirstRunFilter = Convert.ToBoolean(combineFirstRunFilterAttr.Value);

                var filterAttr = skyDriveNode.Attributes["Filter"];
                this.skyDriveFilter = "";
                if (filterAttr != null)
                    this.skyDriveFilter = filterAttr.Value;

                // End of SkyDrive Filter
            }
            
            // FileSystem Node

            this.fileSystemUsername = null;
            // Cleared along with the FileSystem username, so both are null when there is no
            // FileSystem add node.
            this.fileSystemPassword = null;

            XmlNodeList fileSystemNodes = SelectNodes(doc, "configuration/Context/FileSystem/add");

            if (fileSystemNodes.Count > 0)
            {
                XmlNode fileSystemNode = fileSystemNodes[0];

                var rootFolderAttr = fileSystemNode.Attributes["RootFolder"];
                if (rootFolderAttr != null)
                {
                    this.rootFolder = rootFolderAttr.Value;
                    // Called only when RootFolder is present, so that an override can normalise
                    // the path as soon as it is read.
                    this.UpdateRootFolder();
                }

                var usernameAttr = fileSystemNode.Attributes["Login"];
                if (usernameAttr != null)
                    this.fileSystemUsername = usernameAttr.Value;

                XmlAttribute passwordAttr = fileSystemNode.Attributes["Password"];
                if (passwordAttr != null)
                {
                    this.fileSystemPassword = passwordAttr.Value;
                    this.fileSystemPassword = CryptographyHelpers.Decode(fileSystemPassword);

                    this.fileSystemPasswordEncoded = (this.fileSystemPassword == passwordAttr.Value);
                    if (String.IsNullOrEmpty(this.fileSystemPassword))
                        this.fileSystemPasswordEncoded = false;
                }
                else
                {
                    this.fileSystemPasswordEncoded = false;
                }

                var driveLetterAttr = fileSystemNode.Attributes["DriveLetter"];
                // Assigned to the field directly, bypassing the trimming in the DriveLetter
                // setter.
                this.driveLetter = "";
                if (driveLetterAttr != null)
                    this.driveLetter = driveLetterAttr.Value;

                // FileSystem Filter
                
                var firstRunFilterAttr = fileSystemNode.Attributes["FirstRunFilter"];
                this.fileSystemFirstRunFilter = "";
                if (firstRunFilterAttr != null)
                    this.fileSystemFirstRunFilter = firstRunFilterAttr.Value;

                var combineFirstRunFilterAttr = fileSystemNode.Attributes["CombineFirstRunFilter"];
                this.fileSystemCombineFirstRunFilter = true;
                if (combineFirstRunFilterAttr != null && !String.IsNullOrEmpty(combineFirstRunFilterAttr.Value))
                    this.fileSystemCombineFirstRunFilter = Convert.ToBoolean(combineFirstRunFilterAttr.Value);

                var longPathAttr = fileSystemNode.Attributes["LongPath"];
                // LongPath follows the same rule as CombineFirstRunFilter but defaults to false.
                this.fileSystemLongPath = false;
                if (longPathAttr != null && !String.IsNullOrEmpty(longPathAttr.Value))
                    this.fileSystemLongPath = Convert.ToBoolean(longPathAttr.Value);

                var hiddenFilesAttr = fileSystemNode.Attributes["HiddenFiles"];
                // HiddenFiles also defaults to false when the attribute is missing or empty.
                this.fileSystemHiddenFiles = false;
                if (hiddenFilesAttr != null && !String.IsNullOrEmpty(hiddenFilesAttr.Value))
                    this.fileSystemHiddenFiles = Convert.ToBoolean(hiddenFilesAttr.Value);

                var filterAttr = fileSystemNode.Attributes["Filter"];
                this.fileSystemFilter = "";
                if (filterAttr != null)
                    this.fileSystemFilter = filterAttr.Value;

                // End of FileSystem Filter
            }

            // CustomerService Node

            XmlNodeList customerNodes = SelectNodes(doc, "configuration/Context/CustomerService");

            // Only the first CustomerService element is used.
            if (customerNodes.Count > 0)
            {
                XmlNode customerNode = customerNodes[0];

                XmlAttribute customerTicketAttr = customerNode.Attributes["CustomerTicket"];
                // A missing or empty ticket schedules a save in 30 seconds through the hook, so
                // that SaveConfigFile can request a ticket. In this class the hook does nothing.
                if (customerTicketAttr == null || String.IsNullOrEmpty(customerTicketAttr.Value))
                    this.SetupSavingTimer(30);
                // Stored as an empty string when the attribute is missing.
                this.customerTicket = customerTicketAttr != null ? customerTicketAttr.Value : "";

                XmlAttribute createdAttr = customerNode.Attributes["Created"];
                this.created = "";
                if (createdAttr != null)
                    this.created = createdAttr.Value;
            }

            // Communication Node

            XmlNodeList communicationNodes = SelectNodes(doc, "configuration/Context/Communication");

            if (communicationNodes.Count > 0)
            {
                XmlNode communicationNode = communicationNodes[0];

                XmlAttribute pausedAttr = communicationNode.Attributes["Paused"];
                // A missing or empty Paused attribute means not paused. Otherwise only a
                // case-insensitive "true" pauses, so text such as "yes" or "1" is treated as
                // false.
                if (pausedAttr == null || String.IsNullOrEmpty(pausedAttr.Value))
                    this.PauseSync(false);
                else
                    this.PauseSync(String.Compare(pausedAttr.Value, "true", true) == 0);
            }

            // NetworkSettings Node

            XmlNodeList networkSettingsNodes = SelectNodes(doc, "configuration/Context/NetworkSettings");

            if (networkSettingsNodes.Count > 0)
            {
                XmlNode networkSettingsNode = networkSettingsNodes[0];

                XmlAttribute proxyAddressAttr = networkSettingsNode.Attributes["ProxyAddress"];
                XmlAttribute proxyUsernameAttr = networkSettingsNode.Attributes["ProxyUsername"];
                XmlAttribute proxyPasswordAttr = networkSettingsNode.Attributes["ProxyPassword"];
                XmlAttribute autoDetectProxyAttr = networkSettingsNode.Attributes["AutoDetectProxy"];

                // Stored exactly as written, without the scheme and slash that the
                // ProxyAddressHostAndPort setter would add. A missing address gives "", while a
                // missing username gives null.
                this.proxyAddress = proxyAddressAttr == null ? "" : proxyAddressAttr.Value;
                this.proxyUsername = proxyUsernameAttr == null ? null : proxyUsernameAttr.Value;
                
                if (proxyPasswordAttr == null)
                {
                    this.proxyPassword = null;
                    this.proxyPasswordEncoded = false;
                }
                else
                {
                    // Decoded and flagged with the same rule as the SkyDrive password.
                    this.proxyPassword = CryptographyHelpers.Decode(proxyPasswordAttr.Value);
                    this.proxyPasswordEncoded = (this.proxyPassword == proxyPasswordAttr.Value);
                    if (String.IsNullOrEmpty(this.proxyPassword))
                        this.proxyPasswordEncoded = false;
                }

                // A missing AutoDetectProxy attribute means true.
                this.autoDetectProxy = (autoDetectProxyAttr == null || Convert.ToBoolean(autoDetectProxyAttr.Value));
                // Runs after all proxy fields are set. Passing true lets an override schedule a
                // save when detection changes the address.
                this.DetectProxy(true);
            }
        }

        /// <summary>
        /// Updates full paths of the root folders.
        /// </summary>
        internal virtual void UpdateRootFolder()
        {
        }

        /// <summary>
        /// Saves settings to XML.
        /// </summary>
        /// <param name="userChanged">Indicates the user has changed username or password.</param>
        internal void SaveConfigFile(bool userChanged)
        {
            // Stopped first so a pending delayed save cannot fire during this one. It may be
            // re-armed below if ticket creation fails.
            this.StopSavingTimer();

            if (!File.Exists(this.serviceConfigFileName))
                return;

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // The file is reloaded from disk rather than reused from ReadConfigFile. Elements and
            // attributes this class does not manage are therefore kept as they are on disk.
            doc.Load(this.serviceConfigFileName);

            var manager = new XmlNamespaceManager(doc.NameTable);
            manager.AddNamespace("nlog", "http://www.nlog-project.org/schemas/NLog.xsd");

            XmlNodeList logFileNodes = SelectNodes(doc, "configuration/Context/nlog:nlog/nlog:targets/nlog:target/nlog:target", manager);

            // Every edit below goes through this helper; the file is written only by the final
            // SaveIfChanged call.
            XmlDocumentHelper docHelper = new XmlDocumentHelper(doc, this.serviceConfigFileName);

            if (logFileNodes.Count == 1)
            {
                XmlNode logFileNode = logFileNodes[0];

                XmlAttribute logFileAttr = logFileNode.Attributes["fileName"];
                XmlAttribute archiveLogFileAttr = logFileNode.Attributes["archiveFileName"];

                if (logFileAttr != null)
                {
                    // Writes back the attribute's own value, leaving the document text as it is,
                    // and refreshes the cached log paths from the file.
                    docHelper.SetValue(logFileAttr, logFileAttr.Value);
                    this.logFile = logFileAttr.Value;
                }

                if (archiveLogFileAttr != null)
                {
                    docHelper.SetValue(archiveLogFileAttr, archiveLogFileAttr.Value);
                    this.archiveLogFileTemplate = archiveLogFileAttr.Value;
                }
            }

            // SkyDrive Node

            XmlNodeList skyDriveNodes = SelectNodes(doc, "configuration/Context/SkyDrive/add");

            if (skyDriveNodes.Count > 0)
            {
                XmlNode skyDriveNode = skyDriveNodes[0];

                XmlAttribute loginAttr = skyDriveNode.Attributes["Login"];
                // A missing attribute is appended empty before being set, so after a save the
                // SkyDrive node carries every attribute this method manages.
                if (loginAttr == null)
                    loginAttr = skyDriveNode.Attributes.Append(doc.CreateAttribute("Login"));
                docHelper.SetValue(loginAttr, this.username);

                XmlAttribute passwordAttr = skyDriveNode.Attributes["Password"];
                if (passwordAttr == null)
                    passwordAttr = skyDriveNode.Attributes.Append(doc.CreateAttribute("Password"));
                // Writes only when the decoded stored value differs from password, so an unchanged
                // password keeps its stored form. Example: stored "Q" decodes to "P" and password
                // is "P", so nothing is written. If password becomes "R" while passwordEncoded is
                // false, Encode("R") is stored.
                if (CryptographyHelpers.Decode(passwordAttr.Value) != this.password)
                {
                    // When the flag is set, the value is stored as is, matching the way it was
                    // read.
                    if (this.passwordEncoded)
                        docHelper.SetValue(passwordAttr, this.password);
                    else
                        docHelper.SetValue(passwordAttr, CryptographyHelpers.Encode(this.password));
                }

                XmlAttribute appPasswordAttr = skyDriveNode.Attributes["AppPassword"];
                if (appPasswordAttr == null)
                    appPasswordAttr = skyDriveNode.Attributes.Append(doc.CreateAttribute("AppPassword"));
                // Same compare-then-write rule as the password, driven by apppasswordEncoded.
                if (CryptographyHelpers.Decode(appPasswordAttr.Value) != this.apppassword)
                {
                    if (this.apppasswordEncoded)
                        docHelper.SetValue(appPasswordAttr, this.apppassword);
                    else
                        docHelper.SetValue(appPasswordAttr, CryptographyHelpers.Encode(this.apppassword));
                }

                XmlAttribute stateAttr = skyDriveNode.Attributes["State"];
                if (stateAttr == null)
                    stateAttr = skyDriveNode.Attributes.Append(doc.CreateAttribute("State"));
                // Same rule again for State, driven by stateEncoded.
                if (CryptographyHelpers.Decode(stateAttr.Value) != this.state)
                {
                    if (this.stateEncoded)
                        docHelper.SetValue(stateAttr, this.state);
                    else
                        docHelper.SetValue(stateAttr, CryptographyHelpers.Encode(this.state));
                }

                // SkyDrive Filter

                var firstRunFilterAttr = skyDriveNode.Attributes["FirstRunFilter"];

                if (firstRunFilterAttr == null)
                    firstRunFilterAttr = skyDriveNode.Attributes.Append(doc.CreateAttribute("FirstRunFilter"));

                // Filter values are passed to SetValue on every save, without a comparison against
                // the stored text.
                docHelper.SetValue(firstRunFilterAttr, this.skyDriveFirstRunFilter);

                var combineFirstRunFilterAttr = skyDriveNode.Attributes["CombineFirstRunFilter"];

                if (combineFirstRunFilterAttr == null)
                    combineFirstRunFilterAttr = skyDriveNode.Attributes.Append(doc.CreateAttribute("CombineFirstRunFilter"));

                // bool.ToString gives "True" or "False", which Convert.ToBoolean reads back on the
                // next load.
                docHelper.SetValue(combineFirstRunFilterAttr, this.skyDriveCombineFirstRunFilter.ToString());

                var filterAttr = skyDriveNode.Attributes["Filter"];

                if (filterAttr == null)
                    filterAttr = skyDriveNode.Attributes.Append(doc.CreateAttribute("Filter"));

                docHelper.SetValue(filterAttr, this.skyDriveFilter);

                // End of SkyDrive Filter
            }

            // FileSystem Node

            XmlNodeList fileSystemNodes = SelectNodes(doc, "configuration/Context/FileSystem/add");

            if (fileSystemNodes.Count > 0)
            {
                XmlNode fileSystemNode = fileSystemNodes[0];

                var rootFolderAttr = fileSystemNode.Attributes["RootFolder"];
                if (rootFolderAttr == null)
                    rootFolderAttr = fileSystemNode.Attributes.Append(doc.CreateAttribute("RootFolder"));
                // Writes the current rootFolder, which may be the full path produced by
                // UpdateRootFolder rather than the text originally read.
                docHelper.SetValue(rootFolderAttr, this.rootFolder);

                var loginAttr = fileSystemNode.Attributes["Login"];
                if (loginAttr == null)
                    loginAttr = fileSystemNode.Attributes.Append(doc.CreateAttribute("Login"));
                docHelper.SetValue(loginAttr, this.fileSystemUsername);

                XmlAttribute passwordAttr = fileSystemNode.Attributes["Password"];
                if (passwordAttr == null)
                    passwordAttr = fileSystemNode.Attributes.Append(doc.CreateAttribute("Password"));
                if (CryptographyHelpers.Decode(passwordAttr.Value) != this.fileSystemPassword)
                {
                    if (this.fileSystemPasswordEncoded)
                        docHelper.SetValue(passwordAttr, this.fileSystemPassword);
                    else
                        docHelper.SetValue(passwordAttr, CryptographyHelpers.Encode(this.fileSystemPassword));
                }

                var driveLetterAttr = fileSystemNode.Attributes["DriveLetter"];

                if (driveLetterAttr == null)
                    driveLetterAttr = fileSystemNode.Attributes.Append(doc.CreateAttribute("DriveLetter"));

                // Writes the field value, which may be trimmed if it was set through the
                // DriveLetter setter.
                docHelper.SetValue(driveLetterAttr, this.driveLetter);

                // FileSystem Filter

                var firstRunFilterAttr = fileSystemNode.Attributes["FirstRunFilter"];

                if (firstRunFilterAttr == null)
                    firstRunFilterAttr = fileSystemNode.Attributes.Append(doc.CreateAttribute("FirstRunFilter"));

                docHelper.SetValue(firstRunFilterAttr, this.fileSystemFirstRunFilter);

                var combineFirstRunFilterAttr = fileSystemNode.Attributes["CombineFirstRunFilter"];

                if (combineFirstRunFilterAttr == null)
                    combineFirstRunFilterAttr = fileSystemNode.Attributes.Append(doc.CreateAttribute("CombineFirstRunFilter"));

                docHelper.SetValue(combineFirstRunFilterAttr, this.fileSystemCombineFirstRunFilter.ToString());

                var longPathAttr = fileSystemNode.Attributes["LongPath"];

                if (longPathAttr == null)
                    longPathAttr = fileSystemNode.Attributes.Append(doc.CreateAttribute("LongPath"));

                docHelper.SetValue(longPathAttr, this.fileSystemLongPath.ToString());

                var hiddenFilesAttr = fileSystemNode.Attributes["HiddenFiles"];

                if (hiddenFilesAttr == null)
                    hiddenFilesAttr = fileSystemNode.Attributes.Append(doc.CreateAttribute("HiddenFiles"));

                docHelper.SetValue(hiddenFilesAttr, this.fileSystemHiddenFiles.ToString());

                var filterAttr = fileSystemNode.Attributes["Filter"];

                if (filterAttr == null)
                    filterAttr = fileSystemNode.Attributes.Append(doc.CreateAttribute("Filter"));

                docHelper.SetValue(filterAttr, this.fileSystemFilter);

                // End of FileSystem Filter
            }

            // CustomerService Node

            XmlNodeList customerNodes = SelectNodes(doc, "configuration/Context/CustomerService");

            // Only the first CustomerService element is updated; both of its attributes are
            // appended if missing.
            if (customerNodes.Count > 0)
            {
                XmlNode customerNode = customerNodes[0];

                XmlAttribute customerTicketAttr = customerNode.Attributes["CustomerTicket"];
                if (customerTicketAttr == null)
                    customerTicketAttr = customerNode.Attributes.Append(doc.CreateAttribute("CustomerTicket"));

                XmlAttribute createdAttr = customerNode.Attributes["Created"];
                if (createdAttr == null)
                    createdAttr = customerNode.Attributes.Append(doc.CreateAttribute("Created"));

                // A changed user invalidates the stored ticket, which forces the creation branch
                // below.
                if (userChanged)
                    docHelper.SetValue(customerTicketAttr, "");
                // A ticket is requested only when the stored one is empty and both the SkyDrive
                // username and password are set. Otherwise the attribute keeps its value.
                if (String.IsNullOrEmpty(customerTicketAttr.Value) && !String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
                {
                    try
                    {
                        // In this class CreateCustomerTicket returns the cached ticket, so the
                        // unchanged branch runs.
                        string customerTicket = this.CreateCustomerTicket();
                        // The ticket matches the cached one, so Created is rewritten from the
                        // cached value and account info is not flagged.
                        if (customerTicket == this.customerTicket)
                        {
                            docHelper.SetValue(customerTicketAttr, customerTicket);
                            docHelper.SetValue(createdAttr, this.created);
                        }
                        else
                        {
                            docHelper.SetValue(customerTicketAttr, customerTicket);
                            // A new ticket stamps Created with the current local time, formatted
                            // by Convert.ToString in the current culture, and sets
                            // updateAccountInfo for the caller.
                            this.created = Convert.ToString(DateTime.Now);
                            docHelper.SetValue(createdAttr, this.created);

                            this.customerTicket = customerTicket;
                            this.updateAccountInfo = true;
                        }
                    }
                    catch
                    {
                        // Any exception clears the ticket attribute and schedules another save in
                        // 300 seconds.
                        docHelper.SetValue(customerTicketAttr, "");
                        this.SetupSavingTimer(300);
                    }
                }
            }

            // Communication Node

            XmlNodeList communicationNodes = SelectNodes(doc, "configuration/Context/Communication");

            if (communicationNodes.Count > 0)
            {
                XmlNode communicationNode = communicationNodes[0];

                XmlAttribute pausedAttr = communicationNode.Attributes["Paused"];
                // A newly appended attribute is assigned directly rather than through SetValue, so
                // the edit is reported with Changed.
                if (pausedAttr == null)
                {
                    pausedAttr = communicationNode.Attributes.Append(doc.CreateAttribute("Paused"));
                    pausedAttr.Value = GetPaused().ToString();
                    docHelper.Changed();
                }
                else
                {
                    // GetPaused is virtual, so the saved value can come from an override instead
                    // of the paused field.
                    docHelper.SetValue(pausedAttr, GetPaused().ToString());
                }
            }

            // NetworkSettings Node

            XmlNodeList networkSettingsNodes = SelectNodes(doc, "configuration/Context/NetworkSettings");

            if (networkSettingsNodes.Count > 0)
            {
                XmlNode networkSettingsNode = networkSettingsNodes[0];

                XmlAttribute proxyAddressAttr = networkSettingsNode.Attributes["ProxyAddress"];
                // Remembering whether each attribute existed lets a later removal count as a
                // change only when something was actually on disk.
                var hadProxyAddress = (proxyAddressAttr != null);
                if (proxyAddressAttr == null)
                    proxyAddressAttr = networkSettingsNode.Attributes.Append(doc.CreateAttribute("ProxyAddress"));

                XmlAttribute proxyUsernameAttr = networkSettingsNode.Attributes["ProxyUsername"];
                var hadProxyUsername = (proxyUsernameAttr != null);
                if (proxyUsernameAttr == null)
                    proxyUsernameAttr = networkSettingsNode.Attributes.Append(doc.CreateAttribute("ProxyUsername"));

                XmlAttribute proxyPasswordAttr = networkSettingsNode.Attributes["ProxyPassword"];
                var hadProxyPassword = (proxyPasswordAttr != null);
                if (proxyPasswordAttr == null)
                    proxyPasswordAttr = networkSettingsNode.Attributes.Append(doc.CreateAttribute("ProxyPassword"));

                XmlAttribute autoDetectProxyAttr = networkSettingsNode.Attributes["AutoDetectProxy"];
                if (autoDetectProxyAttr == null)
                    autoDetectProxyAttr = networkSettingsNode.Attributes.Append(doc.CreateAttribute("AutoDetectProxy"));
                // Written before detection runs; the address and credential attributes are decided
                // afterwards.
                docHelper.SetValue(autoDetectProxyAttr, this.autoDetectProxy.ToString());

                // Runs before the address is written, so a freshly detected address is the one
                // saved. Passing false means no timer is set up from here.
                this.DetectProxy(false);

                if (!String.IsNullOrEmpty(this.proxyAddress))
                {
                    docHelper.SetValue(proxyAddressAttr, this.proxyAddress);
                }
                else
                {
                    // An empty address removes the attribute. If the attribute was only just
                    // appended, the document ends up unchanged and no change is reported.
                    networkSettingsNode.Attributes.Remove(proxyAddressAttr);
                    if (hadProxyAddress)
                        docHelper.Changed();
                }

                if (!String.IsNullOrEmpty(this.proxyUsername))
                {
                    docHelper.SetValue(proxyUsernameAttr, this.proxyUsername);
                }
                else
                {
                    networkSettingsNode.Attributes.Remove(proxyUsernameAttr);
                    if (hadProxyUsername)
                        docHelper.Changed();
                }

                // A non-empty proxy password uses the same compare, encode or store-as-is rule as
                // the other passwords. An empty one removes the attribute.
                if (!String.IsNullOrEmpty(this.proxyPassword))
                {
                    if (CryptographyHelpers.Decode(proxyPasswordAttr.Value) != this.proxyPassword)
                    {
                        if (this.proxyPasswordEncoded)
                            docHelper.SetValue(proxyPasswordAttr, this.proxyPassword);
                        else
                            docHelper.SetValue(proxyPasswordAttr, CryptographyHelpers.Encode(this.proxyPassword));
                    }
                }
                else
                {
                    networkSettingsNode.Attributes.Remove(proxyPasswordAttr);
                    if (hadProxyPassword)
                        docHelper.Changed();
                }
            }

            // Single write point for every edit made above.
            docHelper.SaveIfChanged();
        }


        /// <summary>
        /// Returns the cached ticket unchanged; the ConfigDataModel override asks its module for
        /// one instead.
        /// </summary>
        internal virtual string CreateCustomerTicket()
        {
            return customerTicket;
        }

        /// <summary>
        /// No-op hook, called at the start of SaveConfigFile.
        /// </summary>
        internal virtual void StopSavingTimer()
        {
        }

        /// <summary>
        /// No-op hook, called with 30 seconds when ReadConfigFile finds no ticket and with 300
        /// seconds after a failed ticket request.
        /// </summary>
        internal virtual void SetupSavingTimer(int seconds)
        {
        }

        /// <summary>
        /// No-op hook. ReadConfigFile calls it with true and SaveConfigFile calls it with false,
        /// and an override may update proxyAddress.
        /// </summary>
        internal virtual void DetectProxy(bool setupTimerIfNeed)
        {
        }

        /// <summary>
        /// Backing value for the default PauseSync and GetPaused pair; overrides may ignore it.
        /// </summary>
        protected bool paused;

        internal virtual void PauseSync(bool paused)
        {
            this.paused = paused;
        }

        internal virtual bool GetPaused()
        {
            return this.paused;
        }

        #endregion // Properties of Base Applications

        /// <summary>
        /// Copies field values straight into another instance, bypassing setters and virtual hooks.
        /// The readonly file name and root node name stay the target's own. For a ConfigDataModel
        /// target, whose GetPaused reads module.Paused, the copied paused field is not what
        /// GetPaused returns.
        /// </summary>
        public void CopyTo(ConfigDataModelBase target)
        {
            target.username = this.username;
            target.password = this.password;
            target.apppassword = this.apppassword;
            target.state = this.state;
            target.rootFolder = this.rootFolder;
            target.driveLetter = this.driveLetter;
            target.proxyAddress = this.proxyAddress;
            target.proxyUsername = this.proxyUsername;
            target.proxyPassword = this.proxyPassword;
            target.autoDetectProxy = this.autoDetectProxy;
            target.skyDriveFirstRunFilter = this.skyDriveFirstRunFilter;
            target.skyDriveCombineFirstRunFilter = this.skyDriveCombineFirstRunFilter;
            target.skyDriveFilter = this.skyDriveFilter;
            target.fileSystemUsername = this.fileSystemUsername;
            target.fileSystemPassword = this.fileSystemPassword;
            target.fileSystemFirstRunFilter = this.fileSystemFirstRunFilter;
            target.fileSystemCombineFirstRunFilter = this.fileSystemCombineFirstRunFilter;
            target.fileSystemLongPath = this.fileSystemLongPath;
            target.fileSystemHiddenFiles = this.fileSystemHiddenFiles;
            target.fileSystemFilter = this.fileSystemFilter;
            target.autoRunOption = this.autoRunOption;
            target.logFile = this.logFile;
            target.archiveLogFileTemplate = this.archiveLogFileTemplate;
            target.customerTicket = this.customerTicket;
            target.created = this.created;
            target.updateAccountInfo = this.updateAccountInfo;
            target.paused = this.paused;
            target.passwordEncoded = this.passwordEncoded;
            target.apppasswordEncoded = this.apppasswordEncoded;
            target.stateEncoded = this.stateEncoded;
            target.proxyPasswordEncoded = this.proxyPasswordEncoded;
            target.fileSystemPasswordEncoded = this.fileSystemPasswordEncoded;
        }
    }
}
