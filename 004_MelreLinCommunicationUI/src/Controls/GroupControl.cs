using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace MelreLin.Communication.UI.Controls
{
    /// <summary>
    /// A simple control, which draws a nice line on a surface, where the user
    /// can display anything.
    /// 
    /// (NB: the default value of "Anchor" for inner controls should be set to
    /// Left, Right, Top and Bottom)
    /// </summary>
    public partial class GroupControl : UserControl
    {
        /// <summary>
        /// Create and initialise.
        /// </summary>
        public GroupControl()
        {
            InitializeComponent();
            // Hooked after InitializeComponent, so any control added to the inner panel from here
            // on passes through InnerControlAdded.
            pnlInner.ControlAdded += InnerControlAdded;
            pnlInner.ControlRemoved += InnerControlRemoved;
        }

        #region Event handlers

        /// <summary>
        /// When a control is added to the inner panel, it is docked to the
        /// bottom.
        /// </summary>
        private void InnerControlAdded(object sender, ControlEventArgs e)
        {
            // Any Anchor the control had is replaced, so each added control stretches across the
            // panel width and they stack one above another.
            e.Control.Dock = DockStyle.Bottom;
        }

        /// <summary>
        /// When a control is removed from the inner panel, nothing needs to
        /// be done.
        /// </summary>
        private void InnerControlRemoved(object sender, ControlEventArgs e)
        {
        }

        #endregion

        /// <summary>
        /// Reduce this control to only the top line.
        /// </summary>
        public void Shrink()
        {
            // With the designer layout pnlInner.Top is 56, so only the header, the line, the large
            // image (rows 21 to 52) and the link stay visible.
            Height = pnlInner.Top;
        }

        #region Properties

        /// <summary>
        /// Get/Set the header of this group control.
        /// </summary>
        public string Header
        {
            get
            {
                return lblHeader.Text;
            }
            set
            {
                lblHeader.Text = value;
            }
        }

        /// <summary>
        /// Get/Set the text of the main link.
        /// </summary>
        public string MainLinkText
        {
            get
            {
                return lnkMain.Text;
            }
            set
            {
                lnkMain.Text = value;
            }
        }

        /// <summary>
        /// Raised when the main link is clicked.
        /// </summary>
        public event LinkLabelLinkClickedEventHandler MainLinkClicked
        {
            add
            {
                // Handlers go straight onto lnkMain, so the sender they receive is the LinkLabel,
                // not this GroupControl.
                lnkMain.LinkClicked += value;
            }
            remove
            {
                lnkMain.LinkClicked -= value;
            }
        }

        /// <summary>
        /// The large image.
        /// </summary>
        public Image ImageLarge
        {
            get
            {
                return picLarge.Image;
            }
            set
            {
                picLarge.Image = value;
            }
        }

        /// <summary>
        /// True if the inner part of the group is visible!
        /// </summary>
        public bool Expanded
        {
            get
            {
                return pnlInner.Visible;
            }
            set
            {
                // This only shows or hides the inner panel; reducing the height is done separately
                // by Shrink.
                pnlInner.Visible = value;
            }
        }

        /// <summary>
        /// The height of one item in this group when expanded!
        /// </summary>
        public int ItemHeight { get; set; }
        
        /// <summary>
        /// The collection of controls in the pnlInner, useful for dynamic
        /// resizing of the controls!
        /// </summary>
        [Browsable(false)]
        public Control.ControlCollection InnerControls
        {
            get
            {
                // This is the panel's live collection, so adding to it docks the new control to
                // the bottom.
                return pnlInner.Controls;
            }
        }

        #endregion
    }
}
