namespace MelreLin.Communication.UI.Controls
{
    partial class GroupControl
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
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GroupControl));
            this.picLine = new System.Windows.Forms.PictureBox();
            this.lblHeader = new System.Windows.Forms.Label();
            this.picLarge = new System.Windows.Forms.PictureBox();
            this.lnkMain = new System.Windows.Forms.LinkLabel();
            this.pnlInner = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.picLine)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLarge)).BeginInit();
            this.SuspendLayout();
            // 
            // picLine
            // 
            this.picLine.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.picLine.Image = ((System.Drawing.Image)(resources.GetObject("picLine.Image")));
            this.picLine.Location = new System.Drawing.Point(0, 8);
            this.picLine.Name = "picLine";
            this.picLine.Size = new System.Drawing.Size(452, 1);
            this.picLine.TabIndex = 9;
            this.picLine.TabStop = false;
            // 
            // lblHeader
            // 
            this.lblHeader.AutoSize = true;
            this.lblHeader.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lblHeader.ForeColor = System.Drawing.Color.Gray;
            this.lblHeader.Location = new System.Drawing.Point(0, 0);
            this.lblHeader.Name = "lblHeader";
            this.lblHeader.Size = new System.Drawing.Size(46, 14);
            this.lblHeader.TabIndex = 8;
            this.lblHeader.Text = "Header";
            // 
            // picLarge
            // 
            this.picLarge.Image = ((System.Drawing.Image)(resources.GetObject("picLarge.Image")));
            this.picLarge.Location = new System.Drawing.Point(4, 21);
            this.picLarge.Name = "picLarge";
            this.picLarge.Size = new System.Drawing.Size(32, 32);
            this.picLarge.TabIndex = 10;
            this.picLarge.TabStop = false;
            // 
            // lnkMain
            // 
            this.lnkMain.AutoSize = true;
            this.lnkMain.Font = new System.Drawing.Font("Tahoma", 10F);
            this.lnkMain.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkMain.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(102)))), ((int)(((byte)(204)))));
            this.lnkMain.Location = new System.Drawing.Point(36, 28);
            this.lnkMain.Name = "lnkMain";
            this.lnkMain.Size = new System.Drawing.Size(53, 17);
            this.lnkMain.TabIndex = 11;
            this.lnkMain.TabStop = true;
            this.lnkMain.Text = "<click>";
            // 
            // pnlInner
            // 
            this.pnlInner.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlInner.AutoSize = true;
            this.pnlInner.Location = new System.Drawing.Point(36, 56);
            this.pnlInner.Name = "pnlInner";
            this.pnlInner.Size = new System.Drawing.Size(416, 0);
            this.pnlInner.TabIndex = 12;
            this.pnlInner.Visible = false;
            // 
            // GroupControl
            //
            this.AutoSize = true;
            this.Controls.Add(this.pnlInner);
            this.Controls.Add(this.lnkMain);
            this.Controls.Add(this.picLarge);
            this.Controls.Add(this.lblHeader);
            this.Controls.Add(this.picLine);
            this.Name = "GroupControl";
            this.Size = new System.Drawing.Size(452, 56);
            ((System.ComponentModel.ISupportInitialize)(this.picLine)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLarge)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox picLine;
        private System.Windows.Forms.Label lblHeader;
        private System.Windows.Forms.PictureBox picLarge;
        private System.Windows.Forms.LinkLabel lnkMain;
        private System.Windows.Forms.Panel pnlInner;
    }
}
