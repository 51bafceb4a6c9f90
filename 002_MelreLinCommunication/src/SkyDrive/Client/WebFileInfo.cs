/*
 * Base for non-folder entries, clearing IsFolder in its constructor and adding a file category and
 * a content type.
 */
using System;
using System.Text;

namespace MelreLin.Communication.SkyDrive.Client {
    [Serializable]
    public class WebFileInfo : WebFolderItemInfo {
        public WebFileCategoryType CategoryType { get; set; }

        public string ContentType
        {
            get;
            set;
        }

        public WebFileInfo() {
            this.IsFolder = false;
        }

        /// <summary>
        /// Appends "ct=" plus the ContentType and a semicolon after the base fields;
        /// WebFavoriteInfo calls this before adding its own pair.
        /// </summary>
        public override void ToString(StringBuilder sb) {
            base.ToString(sb);
            sb.Append("ct=");
            sb.Append(this.ContentType);
            sb.Append(';');
        }

        public override string GetTypeName() {
            return "File";
        }
    }
}
