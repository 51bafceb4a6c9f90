/*
 * Represents a folder entry that sets IsFolder in its constructor, carries a category and a
 * special flag, and decides root status from its Path string.
 */
using System;
using System.Text;

namespace MelreLin.Communication.SkyDrive.Client {
    public class WebFolderInfo : WebFolderItemInfo {
        public WebFolderCategoryType CategoryType { get; set; }

        public bool IsSpecial
        {
            get;
            set;
        }

        public bool IsRoot {
            get {
                // True only when the last slash is the first character: "/" and "/Docs" are root,
                // "/Docs/Sub" and "Docs" are not, and a null or empty Path gives false.
                bool isRoot = false;
                if (!string.IsNullOrEmpty(this.Path)) {
                    isRoot = (this.Path.LastIndexOf('/') == 0);
                }
                return isRoot;
            }
        }

        public WebFolderInfo() {
            this.IsFolder = true;
        }

        public override void ToString(StringBuilder sb) {
            base.ToString(sb);
            sb.Append("cat=");
            // The category is written as its numeric value, so Photos appears as cat=3;.
            sb.Append((int)this.CategoryType);
            sb.Append(';');
        }

        public override string GetTypeName() {
            return "Folder";
        }
    }
}
