/*
 * Holds a user's display name together with PictureUrl and SmallPictureUrl strings, as plain
 * settable properties with no checks.
 */
using System;

namespace MelreLin.Communication.SkyDrive.Client {
    [Serializable]
    public class WebUserInfo {
        public string Name
        {
            get;
            set;
        }

        public string PictureUrl
        {
            get;
            set;
        }

        public string SmallPictureUrl
        {
            get;
            set;
        }

        public WebUserInfo() {
        }
    }
}
