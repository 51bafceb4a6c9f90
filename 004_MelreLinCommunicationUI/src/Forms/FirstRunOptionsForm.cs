/*
 * Shows the first-run synchronization options dialog and hands each user edit to an
 * OptionsController, which loads and saves the settings. The constructor builds the controls,
 * creates the controller around the given module and this form, then asks it to load. Every option
 * handler marks the dialog as changed. First-run behavior choices also refresh the first-run
 * filters, and direction choices refresh the direction filters.
 */
using System;
using System.Windows.Forms;

using Sync.Communication.RemoteActionHandler;
using MelreLin.Communication.UI.Controllers;

namespace MelreLin.Communication.UI.Forms
{
    public partial class FirstRunOptionsForm : BaseDialog
    {
        /// <summary>
        /// Created once in the constructor; every handler below dereferences it.
        /// </summary>
        private OptionsController controller;

        #region " Init "

        public FirstRunOptionsForm( Module module )
            : base( )
        {
            InitializeComponent( );

            // Assigned before Load, so a handler raised by a Checked change during loading finds
            // the controller already set.
            this.controller = new OptionsController( module, this );

            this.controller.Load( );

        }

        #endregion

        #region " Events "

        /// <summary>
        /// Switching radio buttons raises CheckedChanged on both the cleared and the newly checked
        /// button, so these calls can run twice per click.
        /// </summary>
        private void uiRbAllFiles_CheckedChanged(object sender, EventArgs e)
        {
            this.controller.Changed( );
            this.controller.UpdateFirstRunFilters();
        }

        private void uiRbStructure_CheckedChanged(object sender, EventArgs e)
        {
            this.controller.Changed( );
            this.controller.UpdateFirstRunFilters();
        }

        private void uiRbNone_CheckedChanged(object sender, EventArgs e)
        {
            this.controller.Changed( );
            this.controller.UpdateFirstRunFilters();
        }

        private void uiRbBidirectional_CheckedChanged(object sender, EventArgs e)
        {
            this.controller.Changed( );
            this.controller.UpdateFilters();
        }

        private void uiRbFromTo_CheckedChanged(object sender, EventArgs e)
        {
            this.controller.Changed( );
            this.controller.UpdateFilters();
        }

        private void uiRbToFrom_CheckedChanged(object sender, EventArgs e)
        {
            this.controller.Changed( );
            this.controller.UpdateFilters();
        }

        private void uiBtnOK_Click(object sender, EventArgs e)
        {
            // Saving happens only through this OK handler.
            this.controller.SaveData();
        }

        #endregion

        private void uiChkCombineFirstRunFilter_CheckedChanged(object sender, EventArgs e)
        {
            this.controller.Changed();
            this.controller.UpdateFirstRunFilters();
        }

        private void uiBtnSelectiveSync_Click(object sender, EventArgs e)
        {
            this.controller.SelectiveSync();
        }

        /// <summary>
        /// These checkboxes only mark a change and trigger no filter update.
        /// </summary>
        private void uiChkLongPathDisabled_CheckedChanged(object sender, EventArgs e)
        {
            this.controller.Changed();
        }

        private void uiSyncHidden_CheckedChanged(object sender, EventArgs e)
        {
            this.controller.Changed();
        }
    }
}
