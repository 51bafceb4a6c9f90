namespace MelreLin.Communication.UI.Forms
{
    partial class AccountForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AccountForm));
            this.pnlCommands = new System.Windows.Forms.Panel();
            this.lnkAddFolderLink = new System.Windows.Forms.LinkLabel();
            this.lnkOptions = new System.Windows.Forms.LinkLabel();
            this.lnkBrowseSkyDrive = new System.Windows.Forms.LinkLabel();
            this.lnkReportError = new System.Windows.Forms.LinkLabel();
            this.lnkSupport = new System.Windows.Forms.LinkLabel();
            this.lblSeeAlso = new System.Windows.Forms.Label();
            this.lnkWebSite = new System.Windows.Forms.LinkLabel();
            this.lnkChangeRootFolder = new System.Windows.Forms.LinkLabel();
            this.lnkLogin = new System.Windows.Forms.LinkLabel();
            this.btnClose = new System.Windows.Forms.Button();
            this.picMain = new System.Windows.Forms.PictureBox();
            this.lblStatusMessage = new System.Windows.Forms.Label();
            this.linkAccount = new System.Windows.Forms.LinkLabel();
            this.pnlMain = new System.Windows.Forms.Panel();
            this.btnAddLink = new System.Windows.Forms.Button();
            this.errorsControl = new MelreLin.Communication.UI.Controls.GroupControl();
            this.foldersControl = new MelreLin.Communication.UI.Controls.GroupControl();
            this.pnlMainWrapper = new System.Windows.Forms.Panel();
            this.pnlCommands.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picMain)).BeginInit();
            this.pnlMain.SuspendLayout();
            this.pnlMainWrapper.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlCommands
            // 
            this.pnlCommands.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pnlCommands.BackgroundImage")));
            this.pnlCommands.Controls.Add(this.lnkAddFolderLink);
            this.pnlCommands.Controls.Add(this.lnkOptions);
            this.pnlCommands.Controls.Add(this.lnkBrowseSkyDrive);
            this.pnlCommands.Controls.Add(this.lnkReportError);
            this.pnlCommands.Controls.Add(this.lnkSupport);
            this.pnlCommands.Controls.Add(this.lblSeeAlso);
            this.pnlCommands.Controls.Add(this.lnkWebSite);
            this.pnlCommands.Controls.Add(this.lnkChangeRootFolder);
            this.pnlCommands.Controls.Add(this.lnkLogin);
            this.pnlCommands.Dock = System.Windows.Forms.DockStyle.Left;
            this.pnlCommands.Location = new System.Drawing.Point(0, 0);
            this.pnlCommands.Name = "pnlCommands";
            this.pnlCommands.Size = new System.Drawing.Size(200, 473);
            this.pnlCommands.TabIndex = 1;
            // 
            // lnkAddFolderLink
            // 
            this.lnkAddFolderLink.AutoSize = true;
            this.lnkAddFolderLink.BackColor = System.Drawing.Color.Transparent;
            this.lnkAddFolderLink.Enabled = false;
            this.lnkAddFolderLink.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lnkAddFolderLink.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkAddFolderLink.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(21)))), ((int)(((byte)(28)))), ((int)(((byte)(85)))));
            this.lnkAddFolderLink.Location = new System.Drawing.Point(30, 89);
            this.lnkAddFolderLink.Name = "lnkAddFolderLink";
            this.lnkAddFolderLink.Size = new System.Drawing.Size(73, 14);
            this.lnkAddFolderLink.TabIndex = 2;
            this.lnkAddFolderLink.TabStop = true;
            this.lnkAddFolderLink.Text = "Link a folder";
            this.lnkAddFolderLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.AddFolderLinkClicked);
            // 
            // lnkOptions
            // 
            this.lnkOptions.AutoSize = true;
            this.lnkOptions.BackColor = System.Drawing.Color.Transparent;
            this.lnkOptions.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lnkOptions.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkOptions.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(21)))), ((int)(((byte)(28)))), ((int)(((byte)(85)))));
            this.lnkOptions.Location = new System.Drawing.Point(30, 163);
            this.lnkOptions.Name = "lnkOptions";
            this.lnkOptions.Size = new System.Drawing.Size(61, 14);
            this.lnkOptions.TabIndex = 4;
            this.lnkOptions.TabStop = true;
            this.lnkOptions.Text = "Options...";
            this.lnkOptions.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OptionsLinkClicked);
            // 
            // lnkBrowseSkyDrive
            // 
            this.lnkBrowseSkyDrive.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lnkBrowseSkyDrive.AutoSize = true;
            this.lnkBrowseSkyDrive.BackColor = System.Drawing.Color.Transparent;
            this.lnkBrowseSkyDrive.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lnkBrowseSkyDrive.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkBrowseSkyDrive.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(21)))), ((int)(((byte)(28)))), ((int)(((byte)(85)))));
            this.lnkBrowseSkyDrive.Location = new System.Drawing.Point(30, 385);
            this.lnkBrowseSkyDrive.Name = "lnkBrowseSkyDrive";
            this.lnkBrowseSkyDrive.Size = new System.Drawing.Size(148, 14);
            this.lnkBrowseSkyDrive.TabIndex = 10;
            this.lnkBrowseSkyDrive.TabStop = true;
            this.lnkBrowseSkyDrive.Text = "Browse OneDrive website";
            this.lnkBrowseSkyDrive.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.BrowseSkyDriveLinkClicked);
            // 
            // lnkReportError
            // 
            this.lnkReportError.AutoSize = true;
            this.lnkReportError.BackColor = System.Drawing.Color.Transparent;
            this.lnkReportError.Enabled = false;
            this.lnkReportError.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lnkReportError.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkReportError.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(21)))), ((int)(((byte)(28)))), ((int)(((byte)(85)))));
            this.lnkReportError.Location = new System.Drawing.Point(30, 126);
            this.lnkReportError.Name = "lnkReportError";
            this.lnkReportError.Size = new System.Drawing.Size(74, 14);
            this.lnkReportError.TabIndex = 3;
            this.lnkReportError.TabStop = true;
            this.lnkReportError.Text = "Report error";
            this.lnkReportError.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ReportErrorLinkClicked);
            // 
            // lnkSupport
            // 
            this.lnkSupport.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lnkSupport.AutoSize = true;
            this.lnkSupport.BackColor = System.Drawing.Color.Transparent;
            this.lnkSupport.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lnkSupport.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkSupport.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(21)))), ((int)(((byte)(28)))), ((int)(((byte)(85)))));
            this.lnkSupport.Location = new System.Drawing.Point(30, 435);
            this.lnkSupport.Name = "lnkSupport";
            this.lnkSupport.Size = new System.Drawing.Size(98, 14);
            this.lnkSupport.TabIndex = 30;
            this.lnkSupport.TabStop = true;
            this.lnkSupport.Text = "Contact Support";
            this.lnkSupport.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.SupportLinkClicked);
            // 
            // lblSeeAlso
            // 
            this.lblSeeAlso.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblSeeAlso.AutoSize = true;
            this.lblSeeAlso.BackColor = System.Drawing.Color.Transparent;
            this.lblSeeAlso.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lblSeeAlso.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.lblSeeAlso.Location = new System.Drawing.Point(30, 360);
            this.lblSeeAlso.Name = "lblSeeAlso";
            this.lblSeeAlso.Size = new System.Drawing.Size(52, 14);
            this.lblSeeAlso.TabIndex = 4;
            this.lblSeeAlso.Text = "See also";
            // 
            // lnkWebSite
            // 
            this.lnkWebSite.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lnkWebSite.AutoSize = true;
            this.lnkWebSite.BackColor = System.Drawing.Color.Transparent;
            this.lnkWebSite.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lnkWebSite.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkWebSite.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(21)))), ((int)(((byte)(28)))), ((int)(((byte)(85)))));
            this.lnkWebSite.Location = new System.Drawing.Point(30, 410);
            this.lnkWebSite.Name = "lnkWebSite";
            this.lnkWebSite.Size = new System.Drawing.Size(143, 14);
            this.lnkWebSite.TabIndex = 20;
            this.lnkWebSite.TabStop = true;
            this.lnkWebSite.Text = "Open melreLin website";
            this.lnkWebSite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.WebSiteLinkClicked);
            // 
            // lnkChangeRootFolder
            // 
            this.lnkChangeRootFolder.AutoSize = true;
            this.lnkChangeRootFolder.BackColor = System.Drawing.Color.Transparent;
            this.lnkChangeRootFolder.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lnkChangeRootFolder.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkChangeRootFolder.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(21)))), ((int)(((byte)(28)))), ((int)(((byte)(85)))));
            this.lnkChangeRootFolder.Location = new System.Drawing.Point(30, 52);
            this.lnkChangeRootFolder.Name = "lnkChangeRootFolder";
            this.lnkChangeRootFolder.Size = new System.Drawing.Size(110, 14);
            this.lnkChangeRootFolder.TabIndex = 1;
            this.lnkChangeRootFolder.TabStop = true;
            this.lnkChangeRootFolder.Text = "Change root folder";
            this.lnkChangeRootFolder.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ChangeRootFolderLinkClicked);
            // 
            // lnkLogin
            // 
            this.lnkLogin.AutoSize = true;
            this.lnkLogin.BackColor = System.Drawing.Color.Transparent;
            this.lnkLogin.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lnkLogin.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkLogin.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(21)))), ((int)(((byte)(28)))), ((int)(((byte)(85)))));
            this.lnkLogin.Location = new System.Drawing.Point(30, 15);
            this.lnkLogin.Name = "lnkLogin";
            this.lnkLogin.Size = new System.Drawing.Size(125, 14);
            this.lnkLogin.TabIndex = 0;
            this.lnkLogin.TabStop = true;
            this.lnkLogin.Text = "Connect to OneDrive";
            this.lnkLogin.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LoginLinkClicked);
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.Location = new System.Drawing.Point(593, 438);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.CloseClick);
            // 
            // picMain
            // 
            this.picMain.Image = ((System.Drawing.Image)(resources.GetObject("picMain.Image")));
            this.picMain.Location = new System.Drawing.Point(214, 14);
            this.picMain.Name = "picMain";
            this.picMain.Size = new System.Drawing.Size(96, 96);
            this.picMain.TabIndex = 4;
            this.picMain.TabStop = false;
            // 
            // lblStatusMessage
            // 
            this.lblStatusMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStatusMessage.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lblStatusMessage.Location = new System.Drawing.Point(320, 53);
            this.lblStatusMessage.Name = "lblStatusMessage";
            this.lblStatusMessage.Size = new System.Drawing.Size(348, 60);
            this.lblStatusMessage.TabIndex = 5;
            this.lblStatusMessage.Text = "Synchronization status\r\ntest1\r\ntest2\r\ntest3";
            // 
            // linkAccount
            // 
            this.linkAccount.AutoSize = true;
            this.linkAccount.BackColor = System.Drawing.Color.Transparent;
            this.linkAccount.Font = new System.Drawing.Font("Tahoma", 12F);
            this.linkAccount.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.linkAccount.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(51)))), ((int)(((byte)(188)))));
            this.linkAccount.Location = new System.Drawing.Point(319, 17);
            this.linkAccount.Name = "linkAccount";
            this.linkAccount.Size = new System.Drawing.Size(137, 19);
            this.linkAccount.TabIndex = 8;
            this.linkAccount.TabStop = true;
            this.linkAccount.Text = "test@hotmail.com";
            this.linkAccount.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.AccountLinkClicked);
            // 
            // pnlMain
            // 
            this.pnlMain.AutoScroll = true;
            this.pnlMain.BackColor = System.Drawing.Color.White;
            this.pnlMain.Controls.Add(this.btnAddLink);
            this.pnlMain.Controls.Add(this.errorsControl);
            this.pnlMain.Controls.Add(this.foldersControl);
            this.pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlMain.Location = new System.Drawing.Point(0, 0);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new System.Drawing.Size(452, 315);
            this.pnlMain.TabIndex = 10;
            this.pnlMain.ClientSizeChanged += new System.EventHandler(this.pnlMain_ClientSizeChanged);
            // 
            // btnAddLink
            // 
            this.btnAddLink.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAddLink.Enabled = false;
            this.btnAddLink.Location = new System.Drawing.Point(378, 27);
            this.btnAddLink.Name = "btnAddLink";
            this.btnAddLink.Size = new System.Drawing.Size(75, 23);
            this.btnAddLink.TabIndex = 11;
            this.btnAddLink.Text = "Add...";
            this.btnAddLink.UseVisualStyleBackColor = true;
            this.btnAddLink.Click += new System.EventHandler(this.btnAddLink_Click);
            // 
            // errorsControl
            // 
            this.errorsControl.AutoSize = true;
            this.errorsControl.Dock = System.Windows.Forms.DockStyle.Top;
            this.errorsControl.Expanded = true;
            this.errorsControl.Header = "Error log";
            this.errorsControl.ImageLarge = ((System.Drawing.Image)(resources.GetObject("errorsControl.ImageLarge")));
            this.errorsControl.ItemHeight = 0;
            this.errorsControl.Location = new System.Drawing.Point(0, 56);
            this.errorsControl.MainLinkText = "Report these errors";
            this.errorsControl.Name = "errorsControl";
            this.errorsControl.Size = new System.Drawing.Size(452, 56);
            this.errorsControl.TabIndex = 10;
            this.errorsControl.Visible = false;
            this.errorsControl.MainLinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ReportTheseErrorsLinkClicked);
            // 
            // foldersControl
            // 
            this.foldersControl.AutoSize = true;
            this.foldersControl.Dock = System.Windows.Forms.DockStyle.Top;
            this.foldersControl.Expanded = true;
            this.foldersControl.Header = "Synchronized folders";
            this.foldersControl.ImageLarge = ((System.Drawing.Image)(resources.GetObject("foldersControl.ImageLarge")));
            this.foldersControl.ItemHeight = 0;
            this.foldersControl.Location = new System.Drawing.Point(0, 0);
            this.foldersControl.MainLinkText = "<click to setup root folder>";
            this.foldersControl.Name = "foldersControl";
            this.foldersControl.Size = new System.Drawing.Size(452, 56);
            this.foldersControl.TabIndex = 9;
            this.foldersControl.MainLinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.RootFolderLinkClicked);
            // 
            // pnlMainWrapper
            // 
            this.pnlMainWrapper.BackColor = System.Drawing.Color.LightGray;
            this.pnlMainWrapper.Controls.Add(this.pnlMain);
            this.pnlMainWrapper.Location = new System.Drawing.Point(214, 117);
            this.pnlMainWrapper.Name = "pnlMainWrapper";
            this.pnlMainWrapper.Size = new System.Drawing.Size(452, 315);
            this.pnlMainWrapper.TabIndex = 11;
            // 
            // AccountForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(680, 473);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.pnlMainWrapper);
            this.Controls.Add(this.linkAccount);
            this.Controls.Add(this.lblStatusMessage);
            this.Controls.Add(this.picMain);
            this.Controls.Add(this.pnlCommands);
            this.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "AccountForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainFormFormClosed);
            this.pnlCommands.ResumeLayout(false);
            this.pnlCommands.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picMain)).EndInit();
            this.pnlMain.ResumeLayout(false);
            this.pnlMain.PerformLayout();
            this.pnlMainWrapper.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Panel pnlCommands;
        private System.Windows.Forms.LinkLabel lnkChangeRootFolder;
        private System.Windows.Forms.LinkLabel lnkLogin;
        private System.Windows.Forms.Label lblSeeAlso;
        private System.Windows.Forms.LinkLabel lnkWebSite;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.PictureBox picMain;
        private System.Windows.Forms.Label lblStatusMessage;
        private System.Windows.Forms.LinkLabel linkAccount;
        private System.Windows.Forms.LinkLabel lnkSupport;
        private MelreLin.Communication.UI.Controls.GroupControl foldersControl;
        private System.Windows.Forms.LinkLabel lnkReportError;
        private System.Windows.Forms.Panel pnlMain;
        private System.Windows.Forms.LinkLabel lnkBrowseSkyDrive;
        private System.Windows.Forms.Panel pnlMainWrapper;
        private System.Windows.Forms.LinkLabel lnkOptions;
    }
}
