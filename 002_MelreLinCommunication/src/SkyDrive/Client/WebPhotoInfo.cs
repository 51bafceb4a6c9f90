/*
 * Marks a file entry as a photo by setting CategoryType in the constructor and returning "Photo"
 * as its type name.
 */
using System;

namespace MelreLin.Communication.SkyDrive.Client {
     [Serializable]
    public class WebPhotoInfo : WebFileInfo {
        public WebPhotoInfo() {
            this.CategoryType = WebFileCategoryType.Photo;
        }

        public override string GetTypeName() {
            return "Photo";
        }
    }
}
