using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace MelreLin.Communication.UI.Resources
{
    /// <summary>Contains basic images for the melrelin module.</summary>
    public partial class ModuleImages : System.ComponentModel.Component
    {
        /// <summary>The private container for cached icons.</summary>
        private Dictionary<int, Icon> icons;
        
        /// <summary>Simple constructor for the module images.</summary>
        public ModuleImages()
        {
            // Icons are created once per index and cached, so repeated calls for the same id
            // return the same Icon instance.
            this.icons = new Dictionary<int, Icon>();
            this.InitializeComponent();
        }

        /// <summary>Constructor with container for the module images.</summary>
        /// <param name="container">The container object.</param>
        public ModuleImages(System.ComponentModel.IContainer container)
        {
            // Registering with the container lets the container dispose this component along with
            // its other members.
            container.Add(this);
            this.icons = new Dictionary<int, Icon>();
            this.InitializeComponent();
        }

        /// <summary>Gets the images in the internal collection.</summary>
        public ImageList.ImageCollection Images
        {
            get { return this.list.Images; }
        }

        /// <summary>Gets the icon at a particular index.</summary>
        /// <param name="id">The index in which the desired icon resides.</param>
        /// <returns>The icon at the given index.</returns>
        public Icon GetIcon(int id)
        {
            if (this.icons.ContainsKey(id))
            {
                return this.icons[id];
            }

            // The id must be a valid index into the image list, and the cast expects every entry
            // to be a bitmap.
            var image = (Bitmap)this.list.Images[id];
            Icon icon = Icon.FromHandle(image.GetHicon());
            this.icons[id] = icon;

            return icon;
        }

        /// <summary>Disposes of the disposable resources in the object.</summary>
        /// <param name="disposing">Indicates whether or not disposing is taking place.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
