using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MelreLin.Communication.UI
{
    /// <summary>
    /// Predefined list of icons that can be used to represent a module
    /// </summary>
    public partial class ModuleImages : Component
    {
        private Dictionary<int, Icon> icons = new Dictionary<int, Icon>();

        public ModuleImages()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Adding to the container lets the container dispose this component along with its owner.
        /// </summary>
        public ModuleImages(IContainer container)
        {
            ///
            /// Required for Windows.Forms Class Composition Designer support
            ///
            container.Add(this);
            this.InitializeComponent();
        }

        public ImageList.ImageCollection Images
        {
            get { return list.Images; }
        }
        
        /// <summary>
        /// Returns the icon created from the image of specified ID,
        /// creating and caching it on first use
        /// </summary>
        /// <param name="id">Image ID</param>
        /// <returns>Icon for the image of specified ID</returns>
        public Icon GetIcon(int id)
        {
            // Each ID gets one icon and one GetHicon handle, so later calls return the same shared
            // Icon instance.
            if (icons.ContainsKey(id))
            {
                return icons[id];
            }

            // An ID outside 0 to Count - 1 throws here, before anything is cached. The image
            // list hands out a copy of the bitmap, which the icon handle does not need.
            Icon icon;
            using (Bitmap bitmap = (Bitmap)list.Images[id])
            {
                icon = Icon.FromHandle(bitmap.GetHicon());
            }
            icons[id] = icon;

            return icon;
        }
    }
}
