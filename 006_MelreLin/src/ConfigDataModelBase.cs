/*
 * Holds the OneDrive account, local file system, proxy, log and pause settings, and moves them
 * between memory and an XML .config file. ReadConfigFile loads the file and fills the protected
 * fields. Secret attributes go through CryptographyHelpers.Decode, and the *Encoded flags record
 * whether each one could be decoded. SaveConfigFile reloads the same file, writes the fields onto
 * the sections that already exist through XmlDocumentHelper, and saves once at the end. Every
 * XPath is written with a Context segment that FormatPath swaps for the configured root node name.
 * Timers, proxy detection, tickets and pausing are virtual hooks that do little or nothing here,
 * and both read and save call them at fixed points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Security.Principal;

namespace MelreLin
{
    /// <summary>
    /// Only the first matching node of each section is read or written, so extra add elements in a
    /// section are ignored.
    /// </summary>
    internal class ConfigDataModelBase
    {
        /// <summary>
        /// Path of the XML file that both ReadConfigFile and SaveConfigFile load; neither method
        /// ever creates it.
        /// </summary>
        protected readonly string serviceConfigFileName;
        /// <summary>
        /// Element name that replaces the Context segment in every XPath used by this class.
        /// </summary>
        protected readonly string rootNodeName;

        // OneDrive Account Settings
        protected string username = null;
        protected string password = null;
        protected string apppassword = null;
        protected string state = null;
        protected string rootFolder = null;
        protected string driveLetter = null;
        protected string proxyAddress = null;
        protected string proxyUsername = null;
        protected string proxyPassword = null;
        protected bool autoDetectProxy;
        protected string skyDriveFirstRunFilter;
        protected bool skyDriveCombineFirstRunFilter;
        protected string skyDriveFilter;
        // local filesystem settings
        protected string fileSystemFirstRunFilter;
        protected bool fileSystemCombineFirstRunFilter;
        protected string fileSystemFilter;
        protected bool fileSystemLongPath = false;
        protected bool fileSystemHiddenFiles = false;

        // Windows Settings
        protected bool autoRunOption = false;

        protected string logFile = null;
        protected string archiveLogFileTemplate = null;
        protected string customerTicket = null;
        protected string created;
        protected bool updateAccountInfo;
        protected bool paused;

        /// <summary>
        /// These flags end up true only when the stored attribute came back from Decode unchanged,
        /// meaning it could not be decoded with either key; SaveConfigFile then writes the value
        /// back as is rather than encoding it.
        /// </summary>
        protected bool passwordEncoded = false;
        protected bool apppasswordEncoded = false;
        protected bool stateEncoded = false;
        protected bool proxyPasswordEncoded = false;
        // local filesystem settings
        protected string fileSystemUsername = null;
        protected string fileSystemPassword = null;
        protected bool fileSystemPasswordEncoded = false;

        public ConfigDataModelBase(string serviceConfigFileName, string rootNodeName)
        {
            this.serviceConfigFileName = serviceConfigFileName;
            this.rootNodeName = rootNodeName;
        }

        /// <summary>
        /// Because this equals the placeholder segment in the XPaths, FormatPath changes nothing
        /// for instances built with the one-argument constructor.
        /// </summary>
        private const string DefaultRootNodeName = "Context";

        public ConfigDataModelBase(string serviceConfigFileName)
        {
            this.serviceConfigFileName = serviceConfigFileName;
            this.rootNodeName = DefaultRootNodeName;
        }

        internal string RootFolder
        {
            get
            {
                return rootFolder;
            }
            set
            {
                rootFolder = value;
            }
        }
        internal string RootFolderPath
        {
            get
            {
                return FileUtils.GetAbsolutePath(rootFolder);
            }
        }

        /// <summary>
        /// Trims trailing slashes before taking the last segment so a folder path ending in a
        /// separator still yields its name. For "C:\Data\" the trimmed text is "C:\Data" and the
        /// name is "Data"; for "C:\" the trim leaves "C:", GetFileName gives an empty string, and
        /// the untrimmed "C:\" is returned instead. rootFolder must be non-null here.
        /// </summary>
        internal string RootFolderName
        {
            get
            {
                string name = Path.GetFileName(rootFolder.TrimEnd(new[] { '/', '\\' }));
									if (string.IsNullOrEmpty(name))
											name = rootFolder;
										return name;
								}
						}

						internal string DriveLetter
						{
							get
							{
								return driveLetter;
						}
						set
						{
							// A null value is stored as null; ReadConfigFile assigns the field
							// directly and so skips this trim.
							if (value != null)
								value = value.Trim();
							driveLetter = value;
						}
				}

				internal string Username
				{
					get
					{
						return username;
				}
				set
				{
					username = value;
			}
		}

		internal string Password
		{
			get
			{
				return password;
		}
		set
		{
			password = value;
	}
}

internal bool PasswordEncoded
{
	get
	{
		return passwordEncoded;
}
set
{
passwordEncoded = value;
}
}

internal string AppPassword
{
	get
	{
		return apppassword;
}
set
{
apppassword = value;
}
}

internal bool AppPasswordEncoded
{
	get
	{
		return apppasswordEncoded;
}
set
{
apppasswordEncoded = value;
}
}

internal string State
{
	get
	{
		return state;
}
set
{
state = value;
}
}

internal bool StateEncoded
{
	get
	{
		return stateEncoded;
}
set
{
stateEncoded = value;
}
}

/// <summary>
/// Read-only; the value is assigned through ProxyAddressHostAndPort or by ReadConfigFile.
/// </summary>
internal string ProxyAddress
{
	get
	{
		return proxyAddress;
}
}

internal string ProxyAddressHostAndPort
{
	get
	{
		if (string.IsNullOrEmpty(proxyAddress))
				return proxyAddress;

			var proxyUri = new Uri(proxyAddress);
			return proxyUri.GetComponents(UriComponents.HostAndPort, UriFormat.SafeUnescaped);
	}
	set
	{
		value = value.Trim();
		if (string.IsNullOrEmpty(value))
		{
		proxyAddress = value;
		return;
			}

			if (!value.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) && !value.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
				value = "http://" + value;
	    if (!value.EndsWith("/"))
		{
		value = value + "/";
		}
		proxyAddress = value;
}
}

internal string ProxyUsername
{
get
{
return proxyUsername;
}
set
{
proxyUsername = value;
}
}

internal string ProxyPassword
{
get
{
return proxyPassword;
}
set
{
proxyPassword = value;
}
}

internal bool ProxyPasswordEncoded
{
get
{
return proxyPasswordEncoded;
}
set
{
proxyPasswordEncoded = value;
}
}

internal bool AutoDetectProxy
{
get
{
return autoDetectProxy;
}
set
{
autoDetectProxy = value;
}
}

internal string SkyDriveFirstRunFilter
{
get
{
return skyDriveFirstRunFilter;
}
set
{
skyDriveFirstRunFilter = value;
}
}

internal bool SkyDriveCombineFirstRunFilter
{
get
{
return skyDriveCombineFirstRunFilter;
}
set
{
skyDriveCombineFirstRunFilter = value;
}
}

internal string SkyDriveFilter
{
get
{
return skyDriveFilter;
}
set
{
skyDriveFilter = value;
}
}

internal string FileSystemUsername
{
get
{
return fileSystemUsername;
}
set
{
fileSystemUsername = value;
}
}

internal string FileSystemPassword
{
get
{
return fileSystemPassword;
}
set
{
fileSystemPassword = value;
}
}

internal bool FileSystemPasswordEncoded
{
get
{
return fileSystemPasswordEncoded;
}
set
{
fileSystemPasswordEncoded = value;
}
}

internal string FileSystemFirstRunFilter
{
get
{
return fileSystemFirstRunFilter;
}
set
{
fileSystemFirstRunFilter = value;
}
}

internal bool FileSystemCombineFirstRunFilter
{
get
{
return fileSystemCombineFirstRunFilter;
}
set
{
fileSystemCombineFirstRunFilter = value;
}
}

internal bool FileSystemLongPath
{
get
{
return fileSystemLongPath;
}
set
{
fileSystemLongPath = value;
}
}

internal bool FileSystemHiddenFiles
{
get
{
return fileSystemHiddenFiles;
}
set
{
fileSystemHiddenFiles = value;
}
}

internal string FileSystemFilter
{
get
{
return fileSystemFilter;
}
set
{
fileSystemFilter = value;
}
}

internal bool AutoRunOption
{
get
{
return autoRunOption;
}
set
{
autoRunOption = value;
}
}

/// <summary>
/// CustomerTicket, LogFile and ArchiveLogFileTemplate have no setters; only ReadConfigFile,
/// SaveConfigFile and CopyTo change them.
/// </summary>
internal string CustomerTicket
{
get
{
return customerTicket;
}
}

internal string LogFile
{
get
{
return logFile;
}
}

internal string ArchiveLogFileTemplate
{
get
{
return archiveLogFileTemplate;
}
}

/// <summary>
/// Both overloads rewrite the path with FormatPath first; the overload with a namespace manager is
/// needed for the nlog-prefixed paths.
/// </summary>
protected internal XmlNodeList SelectNodes(XmlDocument doc, string pathFormat, XmlNamespaceManager mgr)
{
pathFormat = FormatPath(pathFormat);
return doc.SelectNodes(pathFormat, mgr);
}

protected internal XmlNodeList SelectNodes(XmlDocument doc, string pathFormat)
{
pathFormat = FormatPath(pathFormat);
return doc.SelectNodes(pathFormat);
}

/// <summary>
/// Only a Context segment with a slash on each side is replaced. With rootNodeName "Service",
/// "configuration/Context/SkyDrive/add" becomes "configuration/Service/SkyDrive/add", but a path
/// that begins with "Context/" would be left unchanged.
/// </summary>
private string FormatPath(string pathFormat)
{
return pathFormat.Replace("/Context/", "/" + rootNodeName + "/");
}

/// <summary>
/// When the file is missing this returns at once and every field keeps its current value. Sections
/// are read in a fixed order: log target, SkyDrive, FileSystem, CustomerService, Communication,
/// NetworkSettings. The hooks UpdateRootFolder, SetupSavingTimer, PauseSync and DetectProxy
/// therefore run in that order.
/// </summary>
internal virtual void ReadConfigFile()
{
if (!File.Exists(serviceConfigFileName))
return;

var doc = new XmlDocument();
doc.Load(serviceConfigFileName);

var mgr = new XmlNamespaceManager(doc.NameTable);
mgr.AddNamespace("nlog", "http://www.nlog-project.org/schemas/NLog.xsd");
var logTarget = SelectNodes(doc, "configuration/Context/nlog:nlog/nlog:targets/nlog:target/nlog:target", mgr);
// The log paths are taken only when exactly one nested nlog target matches; zero or several
// matches leave logFile and archiveLogFileTemplate as they were.
if (logTarget.Count == 1)
{
var node = logTarget[0];
var fileNameAttr = node.Attributes["fileName"];
var archiveFileNameAttr = node.Attributes["archiveFileName"];
if (fileNameAttr != null)
logFile = fileNameAttr.Value;
if (archiveFileNameAttr != null)
archiveLogFileTemplate = archiveFileNameAttr.Value;
}

// The four SkyDrive secrets are cleared first, so if the section is absent they end up null rather
// than keeping earlier values; the SkyDrive filter fields are not cleared and keep their previous
// values.
username = null;
password = null;
apppassword = null;
state = null;
var serviceList = SelectNodes(doc, "configuration/Context/SkyDrive/add");
if (serviceList.Count > 0)
{
var node = serviceList[0];
var loginAttr = node.Attributes["Login"];
if (loginAttr != null) username = loginAttr.Value;
var passwordAttr = node.Attributes["Password"];
if (passwordAttr != null)
{
password = passwordAttr.Value;
// Decode returns its input when neither key decodes it, so an equal result marks a value that was
// stored undecodable and sets the flag.
password = CryptographyHelpers.Decode(password);
passwordEncoded = password == passwordAttr.Value;
// in case a user deliberately typed encoded password
if (String.IsNullOrEmpty(password))
passwordEncoded = false;
}
else
passwordEncoded = false;
var apppasswordAttr = node.Attributes["AppPassword"];
if (apppasswordAttr != null)
{
apppassword = apppasswordAttr.Value;
apppassword = CryptographyHelpers.Decode(apppassword);
apppasswordEncoded = apppassword == apppasswordAttr.Value;
// in case a user deliberately typed encoded password
if (String.IsNullOrEmpty(apppassword))
apppasswordEncoded = false;
}
else
apppasswordEncoded = false;
var stateAttr = node.Attributes["State"];
if (stateAttr != null)
{
state = stateAttr.Value;
state = CryptographyHelpers.Decode(state);
stateEncoded = state == stateAttr.Value;
// in case a user deliberately typed encoded password
if (String.IsNullOrEmpty(state))
stateEncoded = false;
}
else
stateEncoded = false;
var firstRunFilter = node.Attributes["FirstRunFilter"];
// An absent FirstRunFilter or Filter becomes an empty string, and an absent or empty
// CombineFirstRunFilter defaults to true. Convert.ToBoolean accepts "True" or "false" in any case
// and throws FormatException on other text.
skyDriveFirstRunFilter = "";
if (firstRunFilter != null)
skyDriveFirstRunFilter = firstRunFilter.Value;
var combineFirstRunFilter = node.Attributes["CombineFirstRunFilter"];
skyDriveCombineFirstRunFilter = true;
if (combineFirstRunFilter != null && !string.IsNullOrEmpty(combineFirstRunFilter.Value))
skyDriveCombineFirstRunFilter = Convert.ToBoolean(combineFirstRunFilter.Value);
var filter = node.Attributes["Filter"];
skyDriveFilter = "";
if (filter != null)
skyDriveFilter = filter.Value;
}

fileSystemUsername = null; fileSystemPassword = null;
var localFileSystemList = SelectNodes(doc, "configuration/Context/FileSystem/add");
if (localFileSystemList.Count > 0)
{
var node = localFileSystemList[0];
var rootFolderAttr = node.Attributes["RootFolder"];
if (rootFolderAttr != null)
{
rootFolder = rootFolderAttr.Value;
// Runs the hook as soon as rootFolder is loaded, before the other FileSystem attributes are read.
UpdateRootFolder();
}
var loginAttr = node.Attributes["Login"];
if (loginAttr != null) fileSystemUsername = loginAttr.Value;
var passwordAttr = node.Attributes["Password"];
if (passwordAttr != null)
{
fileSystemPassword = passwordAttr.Value;
fileSystemPassword = CryptographyHelpers.Decode(fileSystemPassword);
fileSystemPasswordEncoded = fileSystemPassword == passwordAttr.Value;
// in case a user deliberately typed encoded password
if (String.IsNullOrEmpty(fileSystemPassword))
fileSystemPasswordEncoded = false;
}
else
fileSystemPasswordEncoded = false;
var driveLetterAttr = node.Attributes["DriveLetter"];
// Reset to an empty string (not null) when the attribute is missing; the value is stored as read,
// without the trim the DriveLetter setter applies.
driveLetter = "";
if (driveLetterAttr != null)
driveLetter = driveLetterAttr.Value;
var firstRunFilter = node.Attributes["FirstRunFilter"];
fileSystemFirstRunFilter = "";
if (firstRunFilter != null)
fileSystemFirstRunFilter = firstRunFilter.Value;
var combineFirstRunFilter = node.Attributes["CombineFirstRunFilter"];
fileSystemCombineFirstRunFilter = true;
if (combineFirstRunFilter != null && !string.IsNullOrEmpty(combineFirstRunFilter.Value))
fileSystemCombineFirstRunFilter = Convert.ToBoolean(combineFirstRunFilter.Value);
var longPath = node.Attributes["LongPath"];
// LongPath and HiddenFiles default to false, unlike CombineFirstRunFilter, which defaults to true.
fileSystemLongPath = false;
if (longPath != null && !string.IsNullOrEmpty(longPath.Value))
fileSystemLongPath = Convert.ToBoolean(longPath.Value);
var hiddenFiles = node.Attributes["HiddenFiles"];
fileSystemHiddenFiles = false;
if (hiddenFiles != null && !string.IsNullOrEmpty(hiddenFiles.Value))
fileSystemHiddenFiles = Convert.ToBoolean(hiddenFiles.Value);
var filter = node.Attributes["Filter"];
fileSystemFilter = "";
if (filter != null)
fileSystemFilter = filter.Value;
}

var custServiceList = SelectNodes(doc, "configuration/Context/CustomerService");
if (custServiceList.Count > 0)
{
var node = custServiceList[0];
var ticketAttr = node.Attributes["CustomerTicket"];
// A missing or empty ticket calls the saving-timer hook with 30 seconds; the base hook does
// nothing.
if (ticketAttr == null || string.IsNullOrEmpty(ticketAttr.Value))
SetupSavingTimer(30);
customerTicket = ticketAttr == null ? "" : ticketAttr.Value;
var createdAttr = node.Attributes["Created"];
created = "";
if (createdAttr != null)
created = createdAttr.Value;
}

var commSettings = SelectNodes(doc, "configuration/Context/Communication");
if (commSettings.Count > 0)
{
var node = commSettings[0];
var pausedAttr = node.Attributes["Paused"];
// Only a case-insensitive "true" pauses; an absent, empty or any other value passes false. Going
// through PauseSync lets overrides react rather than only setting the field.
if (pausedAttr == null || string.IsNullOrEmpty(pausedAttr.Value))
{
PauseSync(false);
}
else
{
PauseSync(string.Compare(pausedAttr.Value, "true", true) == 0);
}
}
var networkSettings = SelectNodes(doc, "configuration/Context/NetworkSettings");
if (networkSettings.Count > 0)
{
var node = networkSettings[0];
var proxyAddressAttr = node.Attributes["ProxyAddress"];
var proxyUsernameAttr = node.Attributes["ProxyUsername"];
var proxyPasswordAttr = node.Attributes["ProxyPassword"];
var autoDetectProxyAttr = node.Attributes["AutoDetectProxy"];
// An absent ProxyAddress becomes an empty string while an absent ProxyUsername becomes null; the
// save path treats both as empty.
proxyAddress = proxyAddressAttr == null ? "" : proxyAddressAttr.Value;
proxyUsername = proxyUsernameAttr == null ? null : proxyUsernameAttr.Value;
if (proxyPasswordAttr == null)
{
proxyPassword = null;
proxyPasswordEncoded = false;
}
else
{
proxyPassword = CryptographyHelpers.Decode(proxyPasswordAttr.Value);
proxyPasswordEncoded = proxyPassword == proxyPasswordAttr.Value;
// in case a user deliberately typed encoded password
if (String.IsNullOrEmpty(proxyPassword))
proxyPasswordEncoded = false;
}
// AutoDetectProxy defaults to true when the attribute is absent.
autoDetectProxy = autoDetectProxyAttr == null || Convert.ToBoolean(autoDetectProxyAttr.Value);
// Runs after every proxy field is loaded, with true passed on the read path and false on the save
// path.
DetectProxy(true);
}
}

internal virtual void UpdateRootFolder()
{
}

/// <summary>
/// Stops any pending saving timer first, then reloads the file from disk so attributes this class
/// does not manage survive. A missing attribute is created before it is written, but sections that
/// are missing are never added. userChanged clears the stored customer ticket so a new one is
/// requested.
/// </summary>
internal void SaveConfigFile(bool userChanged)
{
StopSavingTimer();
if (!File.Exists(serviceConfigFileName))
return;

var doc = new XmlDocument();
doc.Load(serviceConfigFileName);
var mgr = new XmlNamespaceManager(doc.NameTable);
mgr.AddNamespace("nlog", "http://www.nlog-project.org/schemas/NLog.xsd");
var logTarget = SelectNodes(doc, "configuration/Context/nlog:nlog/nlog:targets/nlog:target/nlog:target", mgr);
// Writes go through the helper, and direct edits call helper.Changed(); SaveIfChanged at the end
// relies on those calls to decide whether to write the file.
var helper = new XmlDocumentHelper(doc, serviceConfigFileName);
if (logTarget.Count == 1)
{
var node = logTarget[0];
var fileNameAttr = node.Attributes["fileName"];
var archiveFileNameAttr = node.Attributes["archiveFileName"];
if (fileNameAttr != null)
{
// Each log attribute is written back with its own value, so the file stays the source of these
// paths and the fields are refreshed from it.
helper.SetValue(fileNameAttr, fileNameAttr.Value);
logFile = fileNameAttr.Value;
}
if (archiveFileNameAttr != null)
{
helper.SetValue(archiveFileNameAttr, archiveFileNameAttr.Value);
archiveLogFileTemplate = archiveFileNameAttr.Value;
}
}
var serviceList = SelectNodes(doc, "configuration/Context/SkyDrive/add");
if (serviceList.Count > 0)
{
var node = serviceList[0];
var loginAttr = node.Attributes["Login"];
if (loginAttr == null)
loginAttr = node.Attributes.Append(doc.CreateAttribute("Login"));
helper.SetValue(loginAttr, username);
var passwordAttr = node.Attributes["Password"];
if (passwordAttr == null)
passwordAttr = node.Attributes.Append(doc.CreateAttribute("Password"));
// update only if substantially changed, otherwise leave as is
if (CryptographyHelpers.Decode(passwordAttr.Value) != password)
{
// Reached only when the decoded stored value differs from the field. ISO 10126 padding is random,
// so encoding the same text twice can give different output. Comparing decoded values keeps an
// unchanged secret from being rewritten on every save.
if (passwordEncoded)
helper.SetValue(passwordAttr, password);
else
helper.SetValue(passwordAttr, CryptographyHelpers.Encode(password));
}
var apppasswordAttr = node.Attributes["AppPassword"];
if (apppasswordAttr == null)
apppasswordAttr = node.Attributes.Append(doc.CreateAttribute("AppPassword"));
// update only if substantially changed, otherwise leave as is
if (CryptographyHelpers.Decode(apppasswordAttr.Value) != apppassword)
{
if (apppasswordEncoded)
helper.SetValue(apppasswordAttr, apppassword);
else
helper.SetValue(apppasswordAttr, CryptographyHelpers.Encode(apppassword));
}
var stateAttr = node.Attributes["State"];
if (stateAttr == null)
stateAttr = node.Attributes.Append(doc.CreateAttribute("State"));
// update only if substantially changed, otherwise leave as is
if (CryptographyHelpers.Decode(stateAttr.Value) != state)
{
if (stateEncoded)
helper.SetValue(stateAttr, state);
else
helper.SetValue(stateAttr, CryptographyHelpers.Encode(state));
}
var firstRunFilter = node.Attributes["FirstRunFilter"];
if (firstRunFilter == null)
firstRunFilter = node.Attributes.Append(doc.CreateAttribute("FirstRunFilter"));
helper.SetValue(firstRunFilter, skyDriveFirstRunFilter);
var combineFirstRunFilter = node.Attributes["CombineFirstRunFilter"];
if (combineFirstRunFilter == null)
combineFirstRunFilter = node.Attributes.Append(doc.CreateAttribute("CombineFirstRunFilter"));
// bool.ToString gives "True" or "False", which Convert.ToBoolean reads back on the next load.
helper.SetValue(combineFirstRunFilter, skyDriveCombineFirstRunFilter.ToString());

var filter = node.Attributes["Filter"];
if (filter == null)
filter = node.Attributes.Append(doc.CreateAttribute("Filter"));
helper.SetValue(filter, skyDriveFilter);
}
var localFileSystemList = SelectNodes(doc, "configuration/Context/FileSystem/add");
if (localFileSystemList.Count > 0)
{
var node = localFileSystemList[0];
var rootFolderAttr = node.Attributes["RootFolder"];
if (rootFolderAttr == null)
rootFolderAttr = node.Attributes.Append(doc.CreateAttribute("RootFolder"));
helper.SetValue(rootFolderAttr, rootFolder);
var loginAttr = node.Attributes["Login"];
if (loginAttr == null)
loginAttr = node.Attributes.Append(doc.CreateAttribute("Login"));
helper.SetValue(loginAttr, fileSystemUsername);
var passwordAttr = node.Attributes["Password"];
if (passwordAttr == null)
passwordAttr = node.Attributes.Append(doc.CreateAttribute("Password"));
// update only if substantially changed, otherwise leave as is
if (CryptographyHelpers.Decode(passwordAttr.Value) != fileSystemPassword)
{
if (fileSystemPasswordEncoded)
helper.SetValue(passwordAttr, fileSystemPassword);
else
helper.SetValue(passwordAttr, CryptographyHelpers.Encode(fileSystemPassword));
}

var driveLetterAttr = node.Attributes["DriveLetter"];
if (driveLetterAttr == null)
driveLetterAttr = node.Attributes.Append(doc.CreateAttribute("DriveLetter"));
// Written from the field, not the setter, so the value is stored exactly as held.
helper.SetValue(driveLetterAttr, this.driveLetter);
var firstRunFilter = node.Attributes["FirstRunFilter"];
if (firstRunFilter == null)
firstRunFilter = node.Attributes.Append(doc.CreateAttribute("FirstRunFilter"));
helper.SetValue(firstRunFilter, fileSystemFirstRunFilter);
var combineFirstRunFilter = node.Attributes["CombineFirstRunFilter"];
if (combineFirstRunFilter == null)
combineFirstRunFilter = node.Attributes.Append(doc.CreateAttribute("CombineFirstRunFilter"));
helper.SetValue(combineFirstRunFilter, fileSystemCombineFirstRunFilter.ToString());
var longPath = node.Attributes["LongPath"];
if (longPath == null)
longPath = node.Attributes.Append(doc.CreateAttribute("LongPath"));
helper.SetValue(longPath, fileSystemLongPath.ToString());
var hiddenFiles = node.Attributes["HiddenFiles"];
if (hiddenFiles == null)
hiddenFiles = node.Attributes.Append(doc.CreateAttribute("HiddenFiles"));
helper.SetValue(hiddenFiles, fileSystemHiddenFiles.ToString());
var filter = node.Attributes["Filter"];
if (filter == null)
filter = node.Attributes.Append(doc.CreateAttribute("Filter"));
helper.SetValue(filter, fileSystemFilter);
}

var custServiceList = SelectNodes(doc, "configuration/Context/CustomerService");
if (custServiceList.Count > 0)
{
var node = custServiceList[0];
var ticketAttr = node.Attributes["CustomerTicket"];
if (ticketAttr == null)
ticketAttr = node.Attributes.Append(doc.CreateAttribute("CustomerTicket"));
var createdAttr = node.Attributes["Created"];
if (createdAttr == null)
createdAttr = node.Attributes.Append(doc.CreateAttribute("Created"));
// Clearing the ticket here makes the request below run whenever the user changed the account and
// both username and password are non-empty.
if (userChanged)
helper.SetValue(ticketAttr, "");

// Try to get new ticket non-asynchronously if user changed username/password and it hasn't been retrieved yet
if (string.IsNullOrEmpty(ticketAttr.Value) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
{
try
{
// The base CreateCustomerTicket returns the current ticket. When the returned ticket matches, the
// stored Created value is kept. A different ticket stamps Created with DateTime.Now in the current
// culture's format and sets updateAccountInfo.
var ticket = CreateCustomerTicket();
if (ticket == customerTicket)
{
helper.SetValue(ticketAttr, ticket);
helper.SetValue(createdAttr, created);
}
else
{
helper.SetValue(ticketAttr, ticket);
created = Convert.ToString(DateTime.Now);
helper.SetValue(createdAttr, created);
customerTicket = ticket;
updateAccountInfo = true;
}
}
catch
{
// Any failure leaves the ticket empty and calls the timer hook with 300 seconds, compared with the
// 30 seconds used at read time.
helper.SetValue(ticketAttr, "");
SetupSavingTimer(300);
}
}
}
var commSettings = SelectNodes(doc, "configuration/Context/Communication");
if (commSettings.Count > 0)
{
var node = commSettings[0];
var pausedAttr = node.Attributes["Paused"];
if (pausedAttr == null)
{
pausedAttr = node.Attributes.Append(doc.CreateAttribute("Paused"));
// The value is assigned straight to the new attribute, bypassing the helper, so Changed must be
// called to mark the document dirty.
pausedAttr.Value = GetPaused().ToString();
helper.Changed();
}
else
helper.SetValue(pausedAttr, GetPaused().ToString());
}
var networkSettings = SelectNodes(doc, "configuration/Context/NetworkSettings");
if (networkSettings.Count > 0)
{
var node = networkSettings[0];
var proxyAddressAttr = node.Attributes["ProxyAddress"];
// The had* flags remember whether each attribute existed before this save, so removing an
// attribute created a moment ago does not count as a change.
var hadProxyAddress = proxyAddressAttr != null;
if (proxyAddressAttr == null)
proxyAddressAttr = node.Attributes.Append(doc.CreateAttribute("ProxyAddress"));
var proxyUsernameAttr = node.Attributes["ProxyUsername"];
var hadProxyUsername = proxyUsernameAttr != null;
if (proxyUsernameAttr == null)
proxyUsernameAttr = node.Attributes.Append(doc.CreateAttribute("ProxyUsername"));
var proxyPasswordAttr = node.Attributes["ProxyPassword"];
var hadProxyPassword = proxyPasswordAttr != null;
if (proxyPasswordAttr == null)
proxyPasswordAttr = node.Attributes.Append(doc.CreateAttribute("ProxyPassword"));
var autoDetectProxyAttr = node.Attributes["AutoDetectProxy"];
if (autoDetectProxyAttr == null)
autoDetectProxyAttr = node.Attributes.Append(doc.CreateAttribute("AutoDetectProxy"));
helper.SetValue(autoDetectProxyAttr, autoDetectProxy.ToString());
// Proxy detection runs after AutoDetectProxy is written but before the address and credentials, so
// an override can adjust those fields before they are saved.
DetectProxy(false);
if (!string.IsNullOrEmpty(proxyAddress))
helper.SetValue(proxyAddressAttr, proxyAddress);
else
{
// An empty address removes the attribute rather than storing an empty string; the username and
// password are handled the same way.
node.Attributes.Remove(proxyAddressAttr);
if (hadProxyAddress)
helper.Changed();
}
if (!string.IsNullOrEmpty(proxyUsername))
helper.SetValue(proxyUsernameAttr, proxyUsername);
else
{
node.Attributes.Remove(proxyUsernameAttr);
if (hadProxyUsername)
helper.Changed();
}
if (!string.IsNullOrEmpty(proxyPassword))
{
if (CryptographyHelpers.Decode(proxyPasswordAttr.Value) != proxyPassword)
{
if (proxyPasswordEncoded)
helper.SetValue(proxyPasswordAttr, proxyPassword);
else
helper.SetValue(proxyPasswordAttr, CryptographyHelpers.Encode(proxyPassword));
}
}
else
{
node.Attributes.Remove(proxyPasswordAttr);
if (hadProxyPassword)
helper.Changed();
}
}
// The file is written at most once, and only if some step recorded a change.
helper.SaveIfChanged();
}

/// <summary>
/// Default used by SaveConfigFile; returning the current ticket means the base class never replaces
/// it.
/// </summary>
internal virtual string CreateCustomerTicket()
{
return customerTicket;
}

/// <summary>
/// StopSavingTimer, SetupSavingTimer and DetectProxy are empty in this class; subclasses give them
/// behaviour.
/// </summary>
internal virtual void StopSavingTimer()
{
}

internal virtual void SetupSavingTimer(int seconds)
{
}

internal virtual void DetectProxy(bool setupTimerIfNeed)
{
}

/// <summary>
/// SaveConfigFile reads the state back through GetPaused, so an override of either method controls
/// what gets stored.
/// </summary>
internal virtual void PauseSync(bool paused)
{
this.paused = paused;
}

internal virtual bool GetPaused()
{
return paused;
 }

/// <summary>
/// Copies every setting field, including the Encoded flags, ticket and pause state. The readonly
/// file name and root node name are not copied, so the target keeps its own file. Fields are
/// assigned directly, so no setter normalisation or hook runs.
/// </summary>
public void CopyTo(ConfigDataModelBase target)
        {
            target.username = username;
            target.password = password;
            target.apppassword = apppassword;
            target.state = state;
            target.rootFolder = rootFolder;
            target.driveLetter = driveLetter;
            target.proxyAddress = proxyAddress;
            target.proxyUsername = proxyUsername;
            target.proxyPassword = proxyPassword;
            target.autoDetectProxy = autoDetectProxy;
            target.skyDriveFirstRunFilter = skyDriveFirstRunFilter;
            target.skyDriveCombineFirstRunFilter = skyDriveCombineFirstRunFilter;
            target.skyDriveFilter = skyDriveFilter;
            target.fileSystemUsername = fileSystemUsername;
            target.fileSystemPassword = fileSystemPassword;
            target.fileSystemFirstRunFilter = fileSystemFirstRunFilter;
            target.fileSystemCombineFirstRunFilter = fileSystemCombineFirstRunFilter;
            target.fileSystemLongPath = fileSystemLongPath;
            target.fileSystemHiddenFiles = fileSystemHiddenFiles;
            target.fileSystemFilter = fileSystemFilter;
            target.autoRunOption = autoRunOption;
            target.logFile = logFile;
            target.archiveLogFileTemplate = archiveLogFileTemplate;
            target.customerTicket = customerTicket;
            target.created = created;
            target.updateAccountInfo = updateAccountInfo;
            target.paused = paused;
            target.passwordEncoded = passwordEncoded;
            target.apppasswordEncoded = apppasswordEncoded;
            target.stateEncoded = stateEncoded;
            target.proxyPasswordEncoded = proxyPasswordEncoded;
            target.fileSystemPasswordEncoded = fileSystemPasswordEncoded;
        }
    }
}
