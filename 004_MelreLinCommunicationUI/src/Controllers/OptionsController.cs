namespace Sync.Communication.RemoteActionHandler
{
    using System.Windows.Forms;

    using MelreLin.Communication.UI;
    using MelreLin.Communication.UI.Forms;

    /// <summary>
    /// FirstRunOptionsForm's controller. It is declared in the namespace the form imports, which
    /// no other file declares, so the form compiles unchanged.
    /// The options map to the filters of both channels ("*" keeps every change of a channel
    /// from the other one, "&lt;" marks an entry that is synced, see FilterModel):
    /// first run: all files "", structure "&lt;*/" (folders only), none "*";
    /// direction: bidirectional leaves both filters to the selective sync entries, OneDrive ->
    /// file system sets the file system's Filter to "*", file system -> OneDrive OneDrive's.
    /// </summary>
    internal class OptionsController
    {
        internal const string NoneFilter = "*";
        internal const string StructureFilter = "<*/";

        private readonly Module module;
        private readonly FirstRunOptionsForm view;

        private bool changed;
        private string selectiveSync = "";
        private string skyDriveFilter;
        private string fileSystemFilter;
        private string firstRunFilter;

        public OptionsController(Module module, FirstRunOptionsForm view)
        {
            this.module = module;
            this.view = view;
        }

        /// <summary>
        /// The form's controls are its private designer fields, so they are found by name.
        /// </summary>
        private RadioButton Radio(string name)
        {
            return (RadioButton)this.view.Controls.Find(name, true)[0];
        }

        private CheckBox Box(string name)
        {
            return (CheckBox)this.view.Controls.Find(name, true)[0];
        }

        public void Load()
        {
            var config = this.module.Config;

            this.Box("uiChkLongPathDisabled").Checked = !config.FileSystemLongPath;
            this.Box("uiSyncHiddenFiles").Checked = config.FileSystemHiddenFiles;
            this.Box("uiChkCombineFirstRunFilter").Checked = config.SkyDriveCombineFirstRunFilter;

            var firstRun = config.SkyDriveFirstRunFilter;
            this.Radio(firstRun == NoneFilter ? "uiRbNone" : firstRun == StructureFilter ? "uiRbStructure" : "uiRbAllFiles").Checked = true;

            // The side that receives no changes has "*" alone; the other keeps the selective
            // sync entries.
            string direction = "uiRbBidirectional";
            this.selectiveSync = config.SkyDriveFilter ?? "";
            if (config.SkyDriveFilter == NoneFilter)
            {
                direction = "uiRbToFrom";
                this.selectiveSync = config.FileSystemFilter ?? "";
            }
            else if (config.FileSystemFilter == NoneFilter)
            {
                direction = "uiRbFromTo";
            }
            this.Radio(direction).Checked = true;

            this.UpdateFilters();
            this.UpdateFirstRunFilters();
            this.changed = false;
        }

        public void Changed()
        {
            this.changed = true;
        }

        public void UpdateFirstRunFilters()
        {
            this.firstRunFilter = this.Radio("uiRbAllFiles").Checked ? "" : this.Radio("uiRbStructure").Checked ? StructureFilter : NoneFilter;
        }

        public void UpdateFilters()
        {
            this.skyDriveFilter = this.Radio("uiRbToFrom").Checked ? NoneFilter : this.selectiveSync;
            this.fileSystemFilter = this.Radio("uiRbFromTo").Checked ? NoneFilter : this.selectiveSync;
        }

        /// <summary>
        /// On OK: writes the choices to the service config, if any changed.
        /// </summary>
        public void SaveData()
        {
            if (!this.changed)
                return;

            var config = this.module.Config;
            config.SkyDriveFilter = this.skyDriveFilter;
            config.FileSystemFilter = this.fileSystemFilter;
            config.SkyDriveFirstRunFilter = this.firstRunFilter;
            config.FileSystemFirstRunFilter = this.firstRunFilter;
            config.SkyDriveCombineFirstRunFilter = this.Box("uiChkCombineFirstRunFilter").Checked;
            config.FileSystemCombineFirstRunFilter = config.SkyDriveCombineFirstRunFilter;
            config.FileSystemLongPath = !this.Box("uiChkLongPathDisabled").Checked;
            config.FileSystemHiddenFiles = this.Box("uiSyncHiddenFiles").Checked;
            config.SaveConfigFile(false, false);
        }

        /// <summary>
        /// Lets the user pick the OneDrive folders to sync; the picks become the selective sync
        /// entries of the filters.
        /// </summary>
        public void SelectiveSync()
        {
            using (var form = new SelectiveSyncForm(this.module, this.selectiveSync))
            {
                if (form.ShowDialog(this.view) != DialogResult.OK)
                    return;

                this.selectiveSync = form.Filter;
                this.Changed();
                this.UpdateFilters();
            }
        }
    }
}
