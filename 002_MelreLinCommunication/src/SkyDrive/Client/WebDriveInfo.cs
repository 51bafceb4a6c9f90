/*
 * Holds storage quota figures for a drive, with free space derived from the total and used values.
 */
using System;

namespace MelreLin.Communication.SkyDrive.Client {
    [Serializable]
    public class WebDriveInfo {
        public long TotalDiskSpace
        {
            get;
            set;
        }

        public long UsedDiskSpace
        {
            get;
            set;
        }

        /// <summary>
        /// Computed on each read, not stored: a total of 1000 and 250 used give 750, and used above
        /// total gives a negative result.
        /// </summary>
        public long FreeDiskSpace {
            get {
                return this.TotalDiskSpace - this.UsedDiskSpace;
            }
        }

        public long MaxFileSize
        {
            get;
            set;
        }

        public WebDriveInfo() {
        }
    }
}
