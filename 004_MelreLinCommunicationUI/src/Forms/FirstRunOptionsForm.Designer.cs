namespace MelreLin.Communication.UI.Forms
{
    partial class FirstRunOptionsForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.uiGroupSyncDirection = new System.Windows.Forms.GroupBox();
            this.uiBtnSelectiveSync = new System.Windows.Forms.Button();
            this.uiRbToFrom = new System.Windows.Forms.RadioButton();
            this.uiRbFromTo = new System.Windows.Forms.RadioButton();
            this.uiRbBidirectional = new System.Windows.Forms.RadioButton();
            this.uiGroupSyncBehavior = new System.Windows.Forms.GroupBox();
            this.uiChkCombineFirstRunFilter = new System.Windows.Forms.CheckBox();
            this.uiRbNone = new System.Windows.Forms.RadioButton();
            this.uiRbStructure = new System.Windows.Forms.RadioButton();
            this.uiRbAllFiles = new System.Windows.Forms.RadioButton();
            this.uiLblNote = new System.Windows.Forms.Label();
            this.uiGroupGeneral = new System.Windows.Forms.GroupBox();
            this.uiChkLongPathDisabled = new System.Windows.Forms.CheckBox();
            this.uiSyncHiddenFiles = new System.Windows.Forms.CheckBox();
            this.uiGroupSyncDirection.SuspendLayout();
            this.uiGroupSyncBehavior.SuspendLayout();
            this.uiGroupGeneral.SuspendLayout();
            this.SuspendLayout();
            // 
            // uiBtnOK
            // 
            this.uiBtnOK.Location = new System.Drawing.Point(218, 353);
            this.uiBtnOK.Click += new System.EventHandler(this.uiBtnOK_Click);
            // 
            // uiBtnCancel
            // 
            this.uiBtnCancel.Location = new System.Drawing.Point(300, 353);
            // 
            // uiGroupSyncDirection
            // 
            this.uiGroupSyncDirection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uiGroupSyncDirection.Controls.Add(this.uiBtnSelectiveSync);
            this.uiGroupSyncDirection.Controls.Add(this.uiRbToFrom);
            this.uiGroupSyncDirection.Controls.Add(this.uiRbFromTo);
            this.uiGroupSyncDirection.Controls.Add(this.uiRbBidirectional);
            this.uiGroupSyncDirection.Location = new System.Drawing.Point(9, 200);
            this.uiGroupSyncDirection.Name = "uiGroupSyncDirection";
            this.uiGroupSyncDirection.Size = new System.Drawing.Size(366, 123);
            this.uiGroupSyncDirection.TabIndex = 20;
            this.uiGroupSyncDirection.TabStop = false;
            this.uiGroupSyncDirection.Text = "Synchronization direction";
            // 
            // uiBtnSelectiveSync
            // 
            this.uiBtnSelectiveSync.Location = new System.Drawing.Point(15, 90);
            this.uiBtnSelectiveSync.Name = "uiBtnSelectiveSync";
            this.uiBtnSelectiveSync.Size = new System.Drawing.Size(100, 23);
            this.uiBtnSelectiveSync.TabIndex = 4;
            this.uiBtnSelectiveSync.Text = "Selective Sync...";
            this.uiBtnSelectiveSync.UseVisualStyleBackColor = true;
            this.uiBtnSelectiveSync.Click += new System.EventHandler(this.uiBtnSelectiveSync_Click);
            // 
            // uiRbToFrom
            // 
            this.uiRbToFrom.AutoSize = true;
            this.uiRbToFrom.Location = new System.Drawing.Point(15, 67);
            this.uiRbToFrom.Name = "uiRbToFrom";
            this.uiRbToFrom.Size = new System.Drawing.Size(136, 17);
            this.uiRbToFrom.TabIndex = 2;
            this.uiRbToFrom.TabStop = true;
            this.uiRbToFrom.Text = "File system -> OneDrive";
            this.uiRbToFrom.UseVisualStyleBackColor = true;
            this.uiRbToFrom.CheckedChanged += new System.EventHandler(this.uiRbToFrom_CheckedChanged);
            // 
            // uiRbFromTo
            // 
            this.uiRbFromTo.AutoSize = true;
            this.uiRbFromTo.Location = new System.Drawing.Point(15, 43);
            this.uiRbFromTo.Name = "uiRbFromTo";
            this.uiRbFromTo.Size = new System.Drawing.Size(136, 17);
            this.uiRbFromTo.TabIndex = 1;
            this.uiRbFromTo.TabStop = true;
            this.uiRbFromTo.Text = "OneDrive -> File system";
            this.uiRbFromTo.UseVisualStyleBackColor = true;
            this.uiRbFromTo.CheckedChanged += new System.EventHandler(this.uiRbFromTo_CheckedChanged);
            // 
            // uiRbBidirectional
            // 
            this.uiRbBidirectional.AutoSize = true;
            this.uiRbBidirectional.Checked = true;
            this.uiRbBidirectional.Location = new System.Drawing.Point(15, 19);
            this.uiRbBidirectional.Name = "uiRbBidirectional";
            this.uiRbBidirectional.Size = new System.Drawing.Size(82, 17);
            this.uiRbBidirectional.TabIndex = 0;
            this.uiRbBidirectional.TabStop = true;
            this.uiRbBidirectional.Text = "Bidirectional";
            this.uiRbBidirectional.UseVisualStyleBackColor = true;
            this.uiRbBidirectional.CheckedChanged += new System.EventHandler(this.uiRbBidirectional_CheckedChanged);
            // 
            // uiGroupSyncBehavior
            // 
            this.uiGroupSyncBehavior.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uiGroupSyncBehavior.Controls.Add(this.uiChkCombineFirstRunFilter);
            this.uiGroupSyncBehavior.Controls.Add(this.uiRbNone);
            this.uiGroupSyncBehavior.Controls.Add(this.uiRbStructure);
            this.uiGroupSyncBehavior.Controls.Add(this.uiRbAllFiles);
            this.uiGroupSyncBehavior.Location = new System.Drawing.Point(9, 74);
            this.uiGroupSyncBehavior.Name = "uiGroupSyncBehavior";
            this.uiGroupSyncBehavior.Size = new System.Drawing.Size(366, 120);
            this.uiGroupSyncBehavior.TabIndex = 10;
            this.uiGroupSyncBehavior.TabStop = false;
            this.uiGroupSyncBehavior.Text = "Synchronization behavior on first run";
            // 
            // uiChkCombineFirstRunFilter
            // 
            this.uiChkCombineFirstRunFilter.AutoSize = true;
            this.uiChkCombineFirstRunFilter.Checked = true;
            this.uiChkCombineFirstRunFilter.CheckState = System.Windows.Forms.CheckState.Checked;
            this.uiChkCombineFirstRunFilter.Location = new System.Drawing.Point(15, 97);
            this.uiChkCombineFirstRunFilter.Name = "uiChkCombineFirstRunFilter";
            this.uiChkCombineFirstRunFilter.Size = new System.Drawing.Size(216, 17);
            this.uiChkCombineFirstRunFilter.TabIndex = 3;
            this.uiChkCombineFirstRunFilter.Text = "Use synchronization direction on first run";
            this.uiChkCombineFirstRunFilter.UseVisualStyleBackColor = true;
            this.uiChkCombineFirstRunFilter.CheckedChanged += new System.EventHandler(this.uiChkCombineFirstRunFilter_CheckedChanged);
            // 
            // uiRbNone
            // 
            this.uiRbNone.AutoSize = true;
            this.uiRbNone.Location = new System.Drawing.Point(15, 67);
            this.uiRbNone.Name = "uiRbNone";
            this.uiRbNone.Size = new System.Drawing.Size(220, 17);
            this.uiRbNone.TabIndex = 2;
            this.uiRbNone.Text = "None (only changes will be synchronized)";
            this.uiRbNone.UseVisualStyleBackColor = true;
            this.uiRbNone.CheckedChanged += new System.EventHandler(this.uiRbNone_CheckedChanged);
            // 
            // uiRbStructure
            // 
            this.uiRbStructure.AutoSize = true;
            this.uiRbStructure.Location = new System.Drawing.Point(15, 43);
            this.uiRbStructure.Name = "uiRbStructure";
            this.uiRbStructure.Size = new System.Drawing.Size(130, 17);
            this.uiRbStructure.TabIndex = 1;
            this.uiRbStructure.Text = "Structure (folders only)";
            this.uiRbStructure.UseVisualStyleBackColor = true;
            this.uiRbStructure.CheckedChanged += new System.EventHandler(this.uiRbStructure_CheckedChanged);
            // 
            // uiRbAllFiles
            // 
            this.uiRbAllFiles.AutoSize = true;
            this.uiRbAllFiles.Checked = true;
            this.uiRbAllFiles.Location = new System.Drawing.Point(15, 19);
            this.uiRbAllFiles.Name = "uiRbAllFiles";
            this.uiRbAllFiles.Size = new System.Drawing.Size(112, 17);
            this.uiRbAllFiles.TabIndex = 0;
            this.uiRbAllFiles.TabStop = true;
            this.uiRbAllFiles.Text = "All files and folders";
            this.uiRbAllFiles.UseVisualStyleBackColor = true;
            this.uiRbAllFiles.CheckedChanged += new System.EventHandler(this.uiRbAllFiles_CheckedChanged);
            // 
            // uiLblNote
            // 
            this.uiLblNote.AutoSize = true;
            this.uiLblNote.Location = new System.Drawing.Point(9, 328);
            this.uiLblNote.Name = "uiLblNote";
            this.uiLblNote.Size = new System.Drawing.Size(329, 13);
            this.uiLblNote.TabIndex = 107;
            this.uiLblNote.Text = "Note - these settings can be changed anytime via the Options dialog";
            // 
            // uiGroupGeneral
            // 
            this.uiGroupGeneral.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uiGroupGeneral.Controls.Add(this.uiChkLongPathDisabled);
            this.uiGroupGeneral.Controls.Add(this.uiSyncHiddenFiles);
            this.uiGroupGeneral.Location = new System.Drawing.Point(9, 6);
            this.uiGroupGeneral.Name = "uiGroupGeneral";
            this.uiGroupGeneral.Size = new System.Drawing.Size(366, 62);
            this.uiGroupGeneral.TabIndex = 108;
            this.uiGroupGeneral.TabStop = false;
            // 
            // uiChkLongPathDisabled
            // 
            this.uiChkLongPathDisabled.AutoSize = true;
            this.uiChkLongPathDisabled.Location = new System.Drawing.Point(15, 15);
            this.uiChkLongPathDisabled.Name = "uiChkLongPathDisabled";
            this.uiChkLongPathDisabled.Size = new System.Drawing.Size(263, 17);
            this.uiChkLongPathDisabled.TabIndex = 6;
            this.uiChkLongPathDisabled.Text = "Turn off very long path (> 256 characters) support.";
            this.uiChkLongPathDisabled.UseVisualStyleBackColor = true;
            this.uiChkLongPathDisabled.CheckedChanged += new System.EventHandler(this.uiChkLongPathDisabled_CheckedChanged);
            // 
            // uiSyncHiddenFiles
            // 
            this.uiSyncHiddenFiles.AutoSize = true;
            this.uiSyncHiddenFiles.Location = new System.Drawing.Point(15, 39);
            this.uiSyncHiddenFiles.Name = "uiSyncHiddenFiles";
            this.uiSyncHiddenFiles.Size = new System.Drawing.Size(106, 17);
            this.uiSyncHiddenFiles.TabIndex = 0;
            this.uiSyncHiddenFiles.Text = "Sync hidden files";
            this.uiSyncHiddenFiles.UseVisualStyleBackColor = true;
            this.uiSyncHiddenFiles.CheckedChanged += new System.EventHandler(this.uiSyncHidden_CheckedChanged);
            // 
            // FirstRunOptionsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 385);
            this.Controls.Add(this.uiGroupGeneral);
            this.Controls.Add(this.uiLblNote);
            this.Controls.Add(this.uiGroupSyncDirection);
            this.Controls.Add(this.uiGroupSyncBehavior);
            this.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.Name = "FirstRunOptionsForm";
            this.Padding = new System.Windows.Forms.Padding(6);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "First-run Options";
            this.Controls.SetChildIndex(this.uiBtnOK, 0);
            this.Controls.SetChildIndex(this.uiBtnCancel, 0);
            this.Controls.SetChildIndex(this.uiGroupSyncBehavior, 0);
            this.Controls.SetChildIndex(this.uiGroupSyncDirection, 0);
            this.Controls.SetChildIndex(this.uiLblNote, 0);
            this.Controls.SetChildIndex(this.uiGroupGeneral, 0);
            this.uiGroupSyncDirection.ResumeLayout(false);
            this.uiGroupSyncDirection.PerformLayout();
            this.uiGroupSyncBehavior.ResumeLayout(false);
            this.uiGroupSyncBehavior.PerformLayout();
            this.uiGroupGeneral.ResumeLayout(false);
            this.uiGroupGeneral.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.GroupBox uiGroupSyncDirection;
        private System.Windows.Forms.RadioButton uiRbToFrom;
        private System.Windows.Forms.RadioButton uiRbFromTo;
        private System.Windows.Forms.RadioButton uiRbBidirectional;
        private System.Windows.Forms.GroupBox uiGroupSyncBehavior;
        private System.Windows.Forms.CheckBox uiChkCombineFirstRunFilter;
        private System.Windows.Forms.RadioButton uiRbNone;
        private System.Windows.Forms.RadioButton uiRbStructure;
        private System.Windows.Forms.RadioButton uiRbAllFiles;
        private System.Windows.Forms.Label uiLblNote;
        private System.Windows.Forms.Button uiBtnSelectiveSync;
        private System.Windows.Forms.GroupBox uiGroupGeneral;
        private System.Windows.Forms.CheckBox uiChkLongPathDisabled;
        private System.Windows.Forms.CheckBox uiSyncHiddenFiles;
    }
}
