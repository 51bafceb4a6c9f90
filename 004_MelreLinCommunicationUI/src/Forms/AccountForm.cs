/*
 * Shows one account's synchronization status and folder links, and turns each link or button click
 * into a call on the shared module or on the AccountController built for this form. The module
 * supplies the configuration, the error list and the ErrorsSent flag that the update methods read.
 * The controller is created after the controls exist and is told when the form is closed or
 * disposed. Folder and error rows are rebuilt in place, reusing existing child controls by index,
 * and folder updates from other threads are marshalled onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MelreLin.Communication.UI.Controls;
using MelreLin.Communication.UI.Controllers;

namespace MelreLin.Communication.UI.Forms
{
    public partial class AccountForm : Form
    {
        /// <summary>
        /// Built in the constructor with this form; receives hide, folder removal and root folder
        /// requests and the disposal notice.
        /// </summary>
        readonly AccountController controller;

        /// <summary>
        /// Source of Config, Errors and ErrorsSent, and the target of most link clicks.
        /// </summary>
        readonly Module module;

        /// <summary>
        /// Stores every assigned value, including null or empty ones, even when the folder group's
        /// link text is left unchanged.
        /// </summary>
        string rootFolderCaption;

        /// <summary>
        /// These three are created and wired by InitializeComponent; both add-folder controls start
        /// disabled until UpdateFoldersControl sees a root folder.
        /// </summary>
        private LinkLabel lnkAddFolderLink;
        private GroupControl errorsControl;
        private Button btnAddLink;

        public AccountForm(Module module)
        {
            this.module = module;
            // The controls exist before the controller is constructed with this form.
            this.InitializeComponent();

            this.controller = new AccountController(module, this);

            // Lets the controller run its own cleanup through FormDisposed whenever the form is
            // disposed.
            this.Disposed += this.FormDisposed;
        }

        private void FormDisposed(object sender, EventArgs e)
        {
            this.controller.FormDisposed();
        }

        public string RootFolderCaption
        {
            get
            {
                return this.rootFolderCaption;
            }
            set
            {
                this.rootFolderCaption = value;
                // An empty caption keeps the previous link text, such as the designer's
                // placeholder asking to set up the root folder.
                if (!string.IsNullOrEmpty(value))
                {
                    this.foldersControl.MainLinkText = value;
                }
            }
        }

        /// <summary>
        /// For username "a@b" the title becomes "a@b - melreLin status and configuration"; Report
        /// error is enabled only while a customer ticket is set, and the error list is redrawn from
        /// the module.
        /// </summary>
        public void UpdateAccountInfo()
        {
            this.linkAccount.Text = this.module.Config.Username;
            this.Text = this.module.Config.Username + " - melreLin status and configuration";
            this.lnkReportError.Enabled = !string.IsNullOrEmpty(this.module.Config.CustomerTicket);
            this.UpdateErrorsControl();
        }

        /// <summary>
        /// Closing the window and the Close button both end in HideMainAccountForm.
        /// </summary>
        private void MainFormFormClosed(object sender, FormClosedEventArgs e)
        {
            this.controller.HideMainAccountForm();
        }

        private void CloseClick(object sender, EventArgs e)
        {
            this.controller.HideMainAccountForm();
        }

        private void LoginLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.module.ShowLoginForm();
        }

        private void ChangeRootFolderLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.module.ChangeRootFolder();
        }

        /// <summary>
        /// With no root folder configured, the group link asks for one instead of opening it.
        /// </summary>
        private void RootFolderLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.module.Config.RootFolder))
            {
                this.module.ChangeRootFolder();
                return;
            }

            this.module.BrowseRootFolder();
        }

        private void AccountLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.module.BrowseOneDrive();
        }

        internal void SetStatusMessage(string status)
        {
            this.lblStatusMessage.Text = status;
        }

        private void WebSiteLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.module.OpenMelreLinWebSite();
        }

        private void SupportLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.module.OpenMelreLinSupport();
        }

        private void ReportErrorLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The side link reports with an empty string, while the error group's own link reports
            // everything through ReportAllErrors.
            this.module.ReportError(string.Empty);
        }

        private void ReportTheseErrorsLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.module.ReportAllErrors();
        }

        /// <summary>
        /// On the UI thread the update runs synchronously; from any other thread the call only
        /// queues work and returns.
        /// </summary>
        public void UpdateFoldersControlAsync(Dictionary<string, string> folders)
        {
            if (this.InvokeRequired)
            {
                // Off the UI thread, a thread-pool item makes the Invoke call, so this caller
                // returns at once and only the pool thread waits for the UI thread to apply the
                // update. A form disposed by then (ObjectDisposedException is an
                // InvalidOperationException) has nothing left to update.
                WaitCallback callback = state =>
                {
                    try
                    {
                        this.Invoke(new Action<Dictionary<string, string>>(this.UpdateFoldersControl), new object[] { folders });
                    }
                    catch (InvalidOperationException)
                    {
                    }
                };

                ThreadPool.QueueUserWorkItem(callback);
            }
            else
            {
                this.UpdateFoldersControl(folders);
            }
        }

        /// <summary>
        /// Takes a map from folder key to local path and shows one ItemControl per key, sorted by
        /// key; empty input hides nothing else but collapses the group.
        /// </summary>
        public void UpdateFoldersControl(Dictionary<string, string> folders)
        {
            try
            {
                // Watcher threads change the dictionary under a lock on it, so the rows are
                // filled from a copy taken under the same lock.
                lock (folders)
                {
                    folders = new Dictionary<string, string>(folders);
                }

                this.lnkAddFolderLink.Enabled = !string.IsNullOrEmpty(this.module.Config.RootFolder);
                this.btnAddLink.Enabled = lnkAddFolderLink.Enabled;

                if (0 == folders.Count)
                {
                    // Handlers are detached before clearing so removed rows no longer call back
                    // into this form.
                    foreach (var folder in foldersControl.InnerControls)
                    {
                        var item = folder as ItemControl;
                        if (null != item)
                        {
                            item.RemoveClicked -= this.ItemRemoveClicked;
                        }
                    }
                    this.foldersControl.InnerControls.Clear();
                    this.foldersControl.Expanded = false;
                }
                else
                {
                    this.foldersControl.SuspendLayout();

                    // Example: rows [r0, r1, r2] and keys "b", "a" give "a" in r0 and "b" in r1,
                    // then the loop below drops r2. New rows subscribe only when created, so
                    // reused rows never gain a second handler.
                    int i = 0;
                    var folderNames = new List<string>(folders.Keys);
                    folderNames.Sort();
                    foreach (var folder in folderNames)
                    {
                        var path = folders[folder];
                        ItemControl item;
                        if (i < this.foldersControl.InnerControls.Count)
                        {
                            item = (ItemControl)this.foldersControl.InnerControls[i];
                        }
                        else
                        {
                            item = new ItemControl();
                            this.foldersControl.InnerControls.Add(item);
                            
                            item.RemoveClicked += this.ItemRemoveClicked;
                        }
                        item.Folder = folder;
                        item.LabelText = Path.GetFileName(folder);
                        item.LinkUrl = "file://" + path;
                        ++i;
                    }

                    // RemoveAt shifts the next row into index i, so i stays fixed until the count
                    // falls to it.
                    while (i < this.foldersControl.InnerControls.Count)
                    {
                        var item = this.foldersControl.InnerControls[i] as ItemControl;
                        if (null != item)
                        {
                            item.RemoveClicked -= this.ItemRemoveClicked;
                        }
                        this.foldersControl.InnerControls.RemoveAt(i);
                    }

                    this.foldersControl.ResumeLayout();
                    // Shrink runs after layout resumes, and Expanded is set again because the
                    // empty case may have collapsed the group.
                    this.foldersControl.Shrink();
                    this.foldersControl.Expanded = true;
                }
            }
            catch
            {
            }
        }

        private void ItemRemoveClicked(object sender, EventArgs e)
        {
            // The cast assumes the sender is an ItemControl; the row's Folder key, not its path,
            // goes to the controller.
            var control = (ItemControl)sender;
            this.controller.RemoveFolder(control.Folder);
        }

        /// <summary>
        /// Clears and hides the group once errors were sent or none remain; otherwise fills one
        /// Label per error, reusing labels by index.
        /// </summary>
        public void UpdateErrorsControl()
        {
            try
            {
                if (module.ErrorsSent || module.Errors.Count == 0)
                {
                    this.errorsControl.InnerControls.Clear();
                    this.errorsControl.Visible = false;
                }
                else
                {
                    this.errorsControl.SuspendLayout();

                    for (int i = 0; i < module.Errors.Count; ++i)
                    {
                        var error = module.Errors[i];
                        Label label;
                        if (i < this.errorsControl.InnerControls.Count)
                        {
                            label = (Label)this.errorsControl.InnerControls[i];
                        }
                        else
                        {
                            label = new Label();
                            // Without this, an "&" in an error message would be read as a mnemonic
                            // prefix instead of shown.
                            label.UseMnemonic = false;
                            this.errorsControl.InnerControls.Add(label);
                        }

                        label.Text = error;
                        // Height comes from AutoSize: Top is read before and after switching it
                        // on, AutoSize is switched off again, and the height grows by the change
                        // in Top plus 5; if Top stays at 20, delta is 0 and the label is its
                        // fitted height plus 5 pixels.
                        var top = label.Top;
                        label.AutoSize = true;
                        var delta = top - label.Top;
                        label.AutoSize = false;
                        label.Height += delta + 5;
                    }

                    this.errorsControl.ResumeLayout();
                    this.errorsControl.Visible = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same action as clicking the account name.
        /// </summary>
        private void BrowseSkyDriveLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.module.BrowseOneDrive();
        }   

        private void pnlMain_ClientSizeChanged(object sender, EventArgs e)
        {
            // pnlMain fills the light gray wrapper, so a 1-pixel padding shows a gray border only
            // while the vertical scrollbar is visible.
            if( this.pnlMain.VerticalScroll.Visible )
            {
                this.pnlMainWrapper.Padding = new Padding(1);
            }
            else
            {
                this.pnlMainWrapper.Padding = new Padding(0);
            }
        }

        private void OptionsLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.module.ShowOptionsForm();
        }

        /// <summary>
        /// Forwards to the controller.
        /// </summary>
        internal void UpdateRootFolder()
        {
            this.controller.UpdateRootFolder();
        }

        /// <summary>
        /// The side link and the Add button both call AddFolderLink.
        /// </summary>
        private void AddFolderLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.module.AddFolderLink();
        }

        private void btnAddLink_Click(object sender, EventArgs e)
        {
            this.module.AddFolderLink();
        }
    }
}
