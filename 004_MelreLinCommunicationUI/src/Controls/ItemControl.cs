using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelreLin.Communication.UI.Controls
{
    /// <summary>
    /// One linked folder in the status window: its name opens the folder it links to, and
    /// "Remove" asks for the link to be removed.
    /// </summary>
    public class ItemControl : UserControl
    {
        private readonly LinkLabel lnkFolder;
        private readonly LinkLabel lnkRemove;
        private string linkUrl;

        public ItemControl()
        {
            this.lnkFolder = new LinkLabel();
            this.lnkFolder.Dock = DockStyle.Fill;
            this.lnkFolder.Font = new Font("Tahoma", 9F);
            this.lnkFolder.LinkBehavior = LinkBehavior.HoverUnderline;
            this.lnkFolder.UseMnemonic = false;
            this.lnkFolder.LinkClicked += this.FolderLinkClicked;

            this.lnkRemove = new LinkLabel();
            this.lnkRemove.Dock = DockStyle.Right;
            this.lnkRemove.AutoSize = true;
            this.lnkRemove.Font = new Font("Tahoma", 9F);
            this.lnkRemove.LinkBehavior = LinkBehavior.HoverUnderline;
            this.lnkRemove.Text = "Remove";
            this.lnkRemove.LinkClicked += this.RemoveLinkClicked;

            this.Controls.Add(this.lnkFolder);
            this.Controls.Add(this.lnkRemove);
            this.Height = 20;
        }

        /// <summary>Raised with this item as sender when "Remove" is clicked.</summary>
        public event EventHandler RemoveClicked;

        /// <summary>The path of the link.</summary>
        public string Folder { get; set; }

        public string LabelText
        {
            set { this.lnkFolder.Text = value; }
        }

        public string LinkUrl
        {
            set { this.linkUrl = value; }
        }

        private void FolderLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Module.StartOpener(this.linkUrl);
        }

        private void RemoveLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var handler = this.RemoveClicked;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
