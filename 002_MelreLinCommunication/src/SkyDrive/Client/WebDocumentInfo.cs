/*
 * Marks a file entry as a document by setting CategoryType in the constructor and returning
 * "Document" as its type name.
 */
using System;

namespace MelreLin.Communication.SkyDrive.Client {
    [Serializable]
    public class WebDocumentInfo : WebFileInfo {
        public WebDocumentInfo() {
            this.CategoryType = WebFileCategoryType.Document;
        }

        public override string GetTypeName() {
            return "Document";
        }
    }
}
