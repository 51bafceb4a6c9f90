/*
 * Fixed-size dialog base form with OK and Cancel buttons.
 */
using System.Windows.Forms;

namespace MelreLin.Communication.UI.Forms
{
	public partial class BaseDialog : System.Windows.Forms.Form
	{
		#region Constructors
		public BaseDialog()
		{
			InitializeComponent();
		}

		#endregion
	}
}
