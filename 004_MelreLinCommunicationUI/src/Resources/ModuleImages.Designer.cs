namespace MelreLin.Communication.UI.Resources
{
    partial class ModuleImages
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.ImageList list;

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModuleImages));
            this.list = new System.Windows.Forms.ImageList(this.components);
            // 
            // list
            // 
            this.list.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("list.ImageStream")));
            this.list.TransparentColor = System.Drawing.Color.Magenta;
            this.list.Images.SetKeyName(0, "melreLin - Init.png");
            this.list.Images.SetKeyName(1, "melreLin - Complete.png");
            this.list.Images.SetKeyName(2, "melreLin - Progress.png");
            this.list.Images.SetKeyName(3, "melreLin - Connected.png");
            this.list.Images.SetKeyName(4, "melreLin - NotConnected.png");
            this.list.Images.SetKeyName(5, "melreLin - Error.png");
            this.list.Images.SetKeyName(6, "melreLin - Paused.png");
            this.list.Images.SetKeyName(7, "melreLin - Warning.png");
            this.list.Images.SetKeyName(8, "melreLin - Progress2.png");
            this.list.Images.SetKeyName(9, "melreLin - Paused.png");
        }

        #endregion
    }
}
