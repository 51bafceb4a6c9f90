namespace MelreLin.Communication.UI.Forms
{
	partial class BaseDialog
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		protected System.Windows.Forms.Button uiBtnOK;
		protected System.Windows.Forms.Button uiBtnCancel;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( BaseDialog ) );
			this.uiBtnOK = new System.Windows.Forms.Button();
			this.uiBtnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// uiBtnOK
			// 
			this.uiBtnOK.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right ) ) );
			this.uiBtnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.uiBtnOK.Location = new System.Drawing.Point( 144, 231 );
			this.uiBtnOK.Name = "uiBtnOK";
			this.uiBtnOK.Size = new System.Drawing.Size( 75, 23 );
			this.uiBtnOK.TabIndex = 101;
			this.uiBtnOK.Text = "OK";
			this.uiBtnOK.UseVisualStyleBackColor = true;
			// 
			// uiBtnCancel
			// 
			this.uiBtnCancel.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right ) ) );
			this.uiBtnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.uiBtnCancel.Location = new System.Drawing.Point( 226, 231 );
			this.uiBtnCancel.Name = "uiBtnCancel";
			this.uiBtnCancel.Size = new System.Drawing.Size( 75, 23 );
			this.uiBtnCancel.TabIndex = 102;
			this.uiBtnCancel.Text = "Cancel";
			this.uiBtnCancel.UseVisualStyleBackColor = true;
			// 
			// BaseDialog
			// 
			this.AcceptButton = this.uiBtnOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.uiBtnCancel;
			this.ClientSize = new System.Drawing.Size( 312, 266 );
			this.Controls.Add( this.uiBtnCancel );
			this.Controls.Add( this.uiBtnOK );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ( ( System.Drawing.Icon )( resources.GetObject( "$this.Icon" ) ) );
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BaseDialog";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "BaseDialog";
			this.ResumeLayout( false );
		}

		#endregion
	}
}
