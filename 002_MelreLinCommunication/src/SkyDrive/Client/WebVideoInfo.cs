/*
 * Marks a file entry as a video by setting CategoryType in the constructor and returning "Video"
 * as its type name.
 */
using System;

namespace MelreLin.Communication.SkyDrive.Client {
    [Serializable]
    public class WebVideoInfo : WebFileInfo {
        public WebVideoInfo() {
            this.CategoryType = WebFileCategoryType.Video;
        }

        public override string GetTypeName() {
            return "Video";
        }
    }
}
