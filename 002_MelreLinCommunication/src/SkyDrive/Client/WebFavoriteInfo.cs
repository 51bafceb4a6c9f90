/*
 * Represents a saved web address as a file entry in the Favorite category that also carries a Url,
 * which it adds to the base textual description.
 */
using System;
using System.Text;

namespace MelreLin.Communication.SkyDrive.Client {
    [Serializable]
    public class WebFavoriteInfo : WebFileInfo {
        public const string WebFavoriteContentType = "Web Address";

        public string Url
        {
            get;
            set;
        }

        public WebFavoriteInfo() {
            this.CategoryType = WebFileCategoryType.Favorite;
        }

        /// <summary>
        /// Appends "url=" plus the Url and a semicolon after the base fields, so a Url of "x" adds
        /// url=x; and a null Url adds url=; only.
        /// </summary>
        public override void ToString(StringBuilder sb) {
            base.ToString(sb);
            sb.Append("url=");
            sb.Append(this.Url);
            sb.Append(';');
        }

        public override string GetTypeName() {
            return "Favorite";
        }
    }
}
