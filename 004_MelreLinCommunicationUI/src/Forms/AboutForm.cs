using System.Drawing;
using System.Windows.Forms;

namespace MelreLin.Communication.UI.Forms
{
    /// <summary>
    /// Shows the product's name and version.
    /// </summary>
    internal class AboutForm : BaseDialog
    {
        internal readonly Label uiLblProduct = new Label();

        public AboutForm()
        {
            this.Text = "About " + Constants.ApplicationName;
            this.ClientSize = new Size(312, 110);
            this.uiLblProduct.SetBounds(12, 12, 288, 50);
            this.uiLblProduct.Text = Constants.ProductName + "\nVersion " + Constants.ProductVersionLabel;
            this.Controls.Add(this.uiLblProduct);

            // One button closes it, with Enter or Escape.
            this.uiBtnCancel.Visible = false;
            this.uiBtnOK.Left = this.uiBtnCancel.Left;
            this.CancelButton = this.uiBtnOK;
        }
    }
}
