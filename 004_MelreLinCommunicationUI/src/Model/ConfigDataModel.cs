/*
 * Adapts the settings base to a Module instance and a Windows Forms timer. Reading first calls
 * module.ReadAutorun. Pause state, proxy detection and ticket creation are forwarded to the
 * module. Delayed saves run through a single timer that SetupSavingTimer replaces; each tick calls
 * SaveConfigFile, which stops that timer first, so it fires once unless the save re-arms it.
 */
using System;
using System.Windows.Forms;
using System.Resources;
using System.IO;

namespace MelreLin.Communication.UI.Model
{
    internal class ConfigDataModel : ConfigDataModelBase
    {
        private readonly Module module;
        /// <summary>
        /// Pending delayed save, or null. SetupSavingTimer stops any previous timer before creating
        /// one, so at most one is live.
        /// </summary>
        private Timer savingTimer;

        public ConfigDataModel(Module module, string serviceConfigFileName) : base(serviceConfigFileName)
        {
            this.module = module;
        }

        internal override void ReadConfigFile()
        {
            module.ReadAutorun();
            base.ReadConfigFile();
        }

        internal void SaveConfigFile(bool userChanged, bool updateAccountInfo)
        {
            this.StopSavingTimer();

            // Set before the base save, which may switch it to true when a new customer ticket is
            // created; it is checked once that save returns.
            this.updateAccountInfo = updateAccountInfo;

            module.SetupAutorun();

            SaveConfigFile(userChanged);

            if (this.updateAccountInfo)
                module.UpdateAccountInfo();
        }

        internal override void PauseSync(bool paused)
        {
            module.PauseSync(paused);
        }

        internal override bool GetPaused()
        {
            return module.Paused;
        }

        internal override void DetectProxy(bool setupTimerIfNeed)
        {
            // Does nothing unless auto-detection is on. The case-insensitive compare means a
            // change of letter case only does not count as a new address.
            if (this.autoDetectProxy)
            {
                string proxyAddress = module.DetectProxy(true);
                if (String.Compare(proxyAddress, this.proxyAddress, true) != 0)
                {
                    this.proxyAddress = proxyAddress;
                    // A delayed save is scheduled only when none is pending, so an existing
                    // countdown is not restarted.
                    if (setupTimerIfNeed && this.savingTimer == null)
                        SetupSavingTimer(15);
                }
            }
        }

        internal override void UpdateRootFolder()
        {
            // In portable mode the folder is kept exactly as written.
            if (module.Portable)
                return;

            if (!String.IsNullOrEmpty(this.rootFolder))
            {
                // DirectoryInfo resolves a relative path against the current directory, so "Sync"
                // becomes a full path. An invalid path throws, the exception is caught, and the
                // raw text is kept.
                try
                {
                    var dir = new DirectoryInfo(this.rootFolder);
                    this.rootFolder = dir.FullName;
                }
                catch
                {
                }
            }
        }

        internal override string CreateCustomerTicket()
        {
            return this.module.CreateCustomer();
        }

        internal override void StopSavingTimer()
        {
            if (this.savingTimer != null)
            {
                this.savingTimer.Stop();
                this.savingTimer.Dispose();
                this.savingTimer = null;
            }
        }

        internal override void SetupSavingTimer(int seconds)
        {
            StopSavingTimer();

            this.savingTimer = new Timer();
            // Converts seconds to milliseconds, for example 30 to 30000. Tick is raised on the UI
            // thread's message loop.
            this.savingTimer.Interval = (int)TimeSpan.FromSeconds(seconds).TotalMilliseconds;
            this.savingTimer.Tick += SavingTimerTick;
            this.savingTimer.Start();
        }

        private void SavingTimerTick(object sender, EventArgs e)
        {
            // Saves with both flags false; the save stops this timer before it does anything else.
            SaveConfigFile(false, false);
        }
    }
}
