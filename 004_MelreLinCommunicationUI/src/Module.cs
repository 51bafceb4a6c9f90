using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Context.Interfaces.Configuration;
using Context.Interfaces.Data;
using Context.Interfaces.Logging;
using Context.Interfaces.Services;
using Context.Interfaces.UI.CommandBars;
using MelreLin.Communication.Model;
using MelreLin.Communication.UI.Controllers;
using MelreLin.Communication.UI.Forms;
using MelreLin.Communication.UI.Model;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace MelreLin.Communication.UI
{
    /// <summary>
    /// The tray UI module. The tray host attaches it with its tray icon as the ICommandBarControl
    /// service, and takes its ICommandTarget (GetService) for the File commands. It edits the
    /// service's config file beside it, shows the service's status rows on the tray icon and in
    /// the status window, and asks the service for a sync over the service's HTTP port.
    /// </summary>
    public class Module : IModule
    {
        private const string StatusSourceKey = "Communication.StatusSource";
        private const string PortableKey = "Product.Portable";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const int DefaultHttpPort = 61100;
        private const int UpdateInterval = 1000;

        /// <summary>The OneDrive web site; also the address whose proxy is detected.</summary>
        private const string OneDriveAddress = "https://onedrive.live.com/";
        private static readonly string WebSiteAddress = "http://" + Constants.ProductSite + "/";
        private static readonly string SupportAddress = "http://" + Constants.ProductSite + "/support";

        /// <summary>A recursive query of the root: the service compares every item of its channels.</summary>
        private const string SyncAddress = "?IsRecursive=true";

        private readonly List<string> errors = new List<string>();
        private ILogService log;
        private IConfigurationManager settings;
        private string serviceConfigFile;
        private ConfigDataModel config;
        private ModuleImages images;
        private TrayIconController trayIconController;
        private CommandController commandController;
        private System.Windows.Forms.Timer updateTimer;
        private AccountForm accountForm;
        private string statusMessage;
        private bool paused;
        private bool forceSyncEnabled;

        #region IModule

        public void Attach(IServiceManager manager)
        {
            this.log = (ILogService)manager.GetService(typeof(ILogService));
            this.settings = (IConfigurationManager)manager.GetService(typeof(IConfigurationManager));

            this.serviceConfigFile = Path.Combine(FileUtils.EntryDirectory, Constants.ServiceConfigFile);
            this.config = new ConfigDataModel(this, this.serviceConfigFile);
            this.config.ReadConfigFile();

            var dataService = (IDataService)manager.GetService(typeof(IDataService));
            var statusSource = dataService.GetDataSource(Convert.ToString(this.settings[StatusSourceKey]));
            var trayIcon = (ICommandBarControl)manager.GetService(typeof(ICommandBarControl));

            this.images = new ModuleImages();
            this.trayIconController = new TrayIconController(this, trayIcon, statusSource, this.images);
            this.commandController = new CommandController(this);

            this.trayIconController.UpdateUI();
            this.updateTimer = new System.Windows.Forms.Timer();
            this.updateTimer.Interval = UpdateInterval;
            this.updateTimer.Tick += (sender, e) => this.trayIconController.UpdateUI();
            this.updateTimer.Start();
        }

        public void Detach()
        {
            this.updateTimer.Stop();
            this.updateTimer.Dispose();
            this.config.StopSavingTimer();
            if (this.accountForm != null)
            {
                this.accountForm.Dispose();
                this.accountForm = null;
            }
            this.images.Dispose();
        }

        /// <summary>The command target for the File commands; null for anything else.</summary>
        public object GetService(Guid serviceId)
        {
            if (serviceId == typeof(ICommandTarget).GUID)
                return this.commandController;
            return null;
        }

        #endregion

        #region State

        internal ConfigDataModel Config
        {
            get { return this.config; }
        }

        public bool Paused
        {
            get { return this.paused; }
        }

        /// <summary>Error texts from the service's status rows, without repeats.</summary>
        public List<string> Errors
        {
            get { return this.errors; }
        }

        /// <summary>Set once the errors have been reported; the next new error starts a fresh list.</summary>
        public bool ErrorsSent { get; set; }

        /// <summary>A portable copy keeps a relative root folder (setting Product.Portable of the tray config).</summary>
        public bool Portable
        {
            get { return String.Compare(Convert.ToString(this.settings[PortableKey]), "true", true) == 0; }
        }

        public void SetStatusMessage(string status)
        {
            this.statusMessage = status;
            if (this.accountForm != null)
                this.accountForm.SetStatusMessage(status);
        }

        /// <summary>A sync can be asked for while the service neither syncs nor is paused.</summary>
        public void UpdateForceSyncItem(string statusCode)
        {
            this.forceSyncEnabled = statusCode != "Progress" && statusCode != "Paused";
        }

        public void UpdateErrorsControl()
        {
            if (this.accountForm != null)
                this.accountForm.UpdateErrorsControl();
        }

        public void UpdateAccountInfo()
        {
            if (this.accountForm != null)
                this.accountForm.UpdateAccountInfo();
        }

        public void LogError(Exception e)
        {
            this.log.Log(LogLevel.Error, "{0}: {1}, StackTrace: {2}", e.GetType().Name, e.Message, e.StackTrace);
        }

        /// <summary>The UI runs as the signed-in user; no other identity is taken on.</summary>
        public IDisposable GetImpersonationContext()
        {
            return null;
        }

        #endregion

        #region Commands

        public void ShowMainAccountForm()
        {
            if (this.accountForm == null || this.accountForm.IsDisposed)
            {
                this.accountForm = new AccountForm(this);
                this.accountForm.UpdateAccountInfo();
                this.accountForm.UpdateRootFolder();
                this.accountForm.SetStatusMessage(this.statusMessage);
            }
            this.accountForm.Show();
            this.accountForm.Activate();
        }

        public void HideMainAccountForm()
        {
            if (this.accountForm != null)
                this.accountForm.Hide();
        }

        /// <summary>Posts the Sync command to the service's HTTP port, off the UI thread.</summary>
        public void ForceSync()
        {
            if (!this.forceSyncEnabled)
                return;

            var command = new HubCommand();
            command.Id = Guid.NewGuid().ToString();
            command.Date = DateTime.Now;
            command.Command = "Sync";
            command.Address = SyncAddress;
            var body = JsonConvert.SerializeObject(command);
            var url = String.Format("http://localhost:{0}/", this.GetHttpPort());

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    using (var client = new WebClient())
                        client.UploadString(url, body);
                }
                catch (Exception e)
                {
                    this.LogError(e);
                }
            });
        }

        /// <summary>Sets the pause flag; the config file is written by the caller.</summary>
        public void PauseSync(bool paused)
        {
            this.paused = paused;
        }

        /// <summary>Pauses or resumes: the service reloads its config and stops or starts sending.</summary>
        public void PauseSync()
        {
            this.PauseSync(!this.paused);
            this.config.SaveConfigFile(false, false);
            this.trayIconController.UpdateUI();
        }

        public void BrowseOneDrive()
        {
            this.Open(OneDriveAddress);
        }

        public void BrowseRootFolder()
        {
            this.Open(this.config.RootFolderPath);
        }

        public void OpenMelreLinWebSite()
        {
            this.Open(WebSiteAddress);
        }

        public void OpenMelreLinSupport()
        {
            this.Open(SupportAddress);
        }

        public void ChangeRootFolder()
        {
            var folder = this.ChooseFolder("Choose the folder to keep in sync with OneDrive.", this.config.RootFolderPath);
            if (folder == null)
                return;

            this.config.RootFolder = folder;
            this.config.SaveConfigFile(false, false);
            if (this.accountForm != null)
                this.accountForm.UpdateRootFolder();
        }

        /// <summary>Links a chosen folder into the root folder under the folder's own name.</summary>
        public void AddFolderLink()
        {
            var folder = this.ChooseFolder("Choose a folder to link into the root folder.", null);
            if (folder == null)
                return;

            try
            {
                JunctionPoint.Create(Path.Combine(this.config.RootFolderPath, Path.GetFileName(folder)), folder);
            }
            catch (Exception e)
            {
                this.LogError(e);
                MessageBox.Show(e.Message, Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (this.accountForm != null)
                this.accountForm.UpdateRootFolder();
        }

        #endregion

        #region Settings

        /// <summary>Reads whether the run-at-logon entry exists.</summary>
        public void ReadAutorun()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                this.config.AutoRunOption = key != null && key.GetValue(Constants.ApplicationName) != null;
        }

        /// <summary>Writes or removes the run-at-logon entry for this program.</summary>
        public void SetupAutorun()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (this.config.AutoRunOption)
                    key.SetValue(Constants.ApplicationName, "\"" + FileUtils.EntryFile + "\"");
                else
                    key.DeleteValue(Constants.ApplicationName, false);
            }
        }

        /// <summary>The system proxy for the OneDrive address as http://host:port/, or "" when it goes direct.</summary>
        public string DetectProxy(bool autoDetect)
        {
            if (!autoDetect)
                return String.Empty;

            var address = new Uri(OneDriveAddress);
            var proxy = WebRequest.GetSystemWebProxy().GetProxy(address);
            if (proxy == null || proxy == address)
                return String.Empty;
            return String.Format("http://{0}:{1}/", proxy.Host, proxy.Port);
        }

        #endregion

        #region Support

        /// <summary>HttpServer/@Port of the service config; the service's default when absent.</summary>
        private int GetHttpPort()
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(this.serviceConfigFile);
            var port = doc.SelectSingleNode("configuration/Context/HttpServer/@Port");
            return port == null ? DefaultHttpPort : Convert.ToInt32(port.Value);
        }

        /// <summary>
        /// Opens a folder or web address with the system's opener. Mono on Unix finds no opener
        /// for Process.Start(address), so there the opener is started by name.
        /// </summary>
        internal static void StartOpener(string address)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", "\"" + address + "\"");
            else
                Process.Start(address);
        }

        private void Open(string address)
        {
            try
            {
                StartOpener(address);
            }
            catch (Exception e)
            {
                this.LogError(e);
            }
        }

        /// <summary>The chosen folder, or null when the choice is cancelled.</summary>
        private string ChooseFolder(string description, string selectedPath)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = description;
                if (!String.IsNullOrEmpty(selectedPath))
                    dialog.SelectedPath = selectedPath;
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        #endregion

        #region Dialogs

        /// <summary>Signs in to OneDrive; a first sign-in goes on to the options.</summary>
        public void ShowLoginForm()
        {
            var firstSignIn = String.IsNullOrEmpty(this.config.Username);
            using (var form = new LoginForm(this))
            {
                if (form.ShowDialog() == DialogResult.OK && firstSignIn)
                    this.ShowOptionsForm();
            }
        }

        public void ShowOptionsForm()
        {
            using (var form = new FirstRunOptionsForm(this))
                form.ShowDialog();
        }

        public void ShowAboutForm()
        {
            using (var form = new AboutForm())
                form.ShowDialog();
        }

        public void ReportError(string error)
        {
            if (this.SendReport(error))
                MessageBox.Show("The error report has been sent.", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Reports the listed errors at once; once they are sent, the status window clears them.</summary>
        public void ReportAllErrors()
        {
            if (!this.SendReport(String.Join(Environment.NewLine, this.errors.ToArray())))
                return;

            this.ErrorsSent = true;
            this.UpdateErrorsControl();
        }

        /// <summary>Sends an error report to the product site's feedback; tells the user when it fails.</summary>
        private bool SendReport(string error)
        {
            try
            {
                FeedbackController.ReportError(this.config, error);
                return true;
            }
            catch (Exception e)
            {
                this.LogError(e);
                MessageBox.Show("The error report could not be sent: " + e.Message, Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>A throw makes the config save try again in 300 s.</summary>
        public string CreateCustomer()
        {
            return FeedbackController.CreateCustomer(this.config);
        }

        /// <summary>The names of a channel's sub-folders of path ("" = its root), from the service's Receive command.</summary>
        internal string[] ReceiveFolders(string channel, string path)
        {
            var command = new HubCommand();
            command.Id = Guid.NewGuid().ToString();
            command.Date = DateTime.Now;
            command.Command = "Receive";
            command.Channel = channel;
            command.Address = path + (path.Length == 0 ? "?" : "/?");
            var url = String.Format("http://localhost:{0}/", this.GetHttpPort());

            using (var client = new WebClient())
            {
                var result = JsonConvert.DeserializeObject<HubCommandResult>(client.UploadString(url, JsonConvert.SerializeObject(command)));
                // Only a failed command has a status.
                if (result.Status != null)
                    throw new InvalidOperationException(result.Message);
                return result.Items ?? new string[0];
            }
        }

        #endregion
    }
}
