/*
 * Turns a drive item into a flat text of key=value; records and back. ToString writes the type
 * name from the virtual GetTypeName first, then each set field through Append, which drops null
 * values and doubles every ';'. FromString reads the text one record at a time and undoes the
 * doubling. The leading t record picks the class through Create, and every other record goes to
 * SetField, which fills the base fields and a few subclass fields. Records it cannot place are
 * gathered into Errors rather than thrown, so a partly damaged text still gives an item.
 */
using System;
using System.Globalization;
using System.Text;

namespace MelreLin.Communication.SkyDrive.Client {
    /// <summary>
    /// A file or folder of the drive. Its text form is a run of key=value; records, type first,
    /// e.g. t=Folder;n=Docs;p=/Docs;id=ABC!1;c=1;cat=1; . A ';' inside a value is written twice.
    /// </summary>
    [Serializable]
    public class WebFolderItemInfo {
        public string Name { get; set; }

        /// <summary>
        /// Server path, "/Root/sub/name".
        /// </summary>
        public string Path { get; set; }

        public bool IsFolder { get; protected set; }

        /// <summary>
        /// True once the folder has been listed completely.
        /// </summary>
        public bool Complete { get; set; }

        public WebFolderItemShareType ShareType { get; set; }

        public DateTime? DateAdded { get; set; }

        public DateTime? DateModified { get; set; }

        /// <summary>
        /// The service's item id.
        /// </summary>
        public string ResourceId { get; set; }

        public string DownloadUrl { get; set; }

        public string DownloadHost {
            // An empty or null DownloadUrl gives null; any other value must be an absolute URI, or
            // the Uri constructor throws when this getter runs.
            get { return string.IsNullOrEmpty(this.DownloadUrl) ? null : new Uri(this.DownloadUrl).Host; }
        }

        public long Size { get; set; }

        /// <summary>
        /// What FromString could not read; null when it read everything.
        /// </summary>
        public string Errors { get; private set; }

        public WebFolderItemInfo() {
        }

        public virtual string GetTypeName() {
            return "Item";
        }

        public virtual void ToString(StringBuilder sb) {
            // The type comes first because FromString creates the item from the first record
            // before it reads any other field.
            Append(sb, "t", GetTypeName());
            Append(sb, "n", this.Name);
            Append(sb, "p", this.Path);
            Append(sb, "id", this.ResourceId);
            Append(sb, "du", this.DownloadUrl);
            // Invariant culture writes no group separators, so SetField's invariant TryParse reads
            // the number back on any machine.
            Append(sb, "s", this.Size.ToString(CultureInfo.InvariantCulture));
            Append(sb, "st", ((int)this.ShareType).ToString(CultureInfo.InvariantCulture));
            Append(sb, "c", this.Complete ? "1" : "0");
            // Unset dates are left out; "o" writes the round-trip form that SetField reads back
            // with RoundtripKind.
            if (this.DateAdded.HasValue)
                Append(sb, "da", this.DateAdded.Value.ToString("o", CultureInfo.InvariantCulture));
            if (this.DateModified.HasValue)
                Append(sb, "dm", this.DateModified.Value.ToString("o", CultureInfo.InvariantCulture));
        }

        private static void Append(StringBuilder sb, string key, string value) {
            // A null field writes no record, so FromString leaves that property at its default; an
            // empty string still writes "key=;".
            if (value == null)
                return;
            sb.Append(key);
            sb.Append('=');
            // Only values are escaped: "a;b" is written "a;;b" and read back as one ';'.
            sb.Append(value.Replace(";", ";;"));
            sb.Append(';');
        }

        /// <summary>
        /// The item of the given type name, or null for an unknown name.
        /// </summary>
        internal static WebFolderItemInfo Create(string typeName) {
            // For a round trip, each name here must match what that class's GetTypeName writes;
            // otherwise FromString falls back to the base item and reports the type as unknown.
            switch (typeName) {
                case "Folder": return new WebFolderInfo();
                case "File": return new WebFileInfo();
                case "Document": return new WebDocumentInfo();
                case "Photo": return new WebPhotoInfo();
                case "Video": return new WebVideoInfo();
                case "Favorite": return new WebFavoriteInfo();
                case "Item": return new WebFolderItemInfo();
            }
            return null;
        }

        /// <summary>
        /// Reads the text form back into an item of the written type; null for an empty text.
        /// Records it cannot read are listed in Errors.
        /// </summary>
        public static WebFolderItemInfo FromString(string s) {
            if (string.IsNullOrEmpty(s))
                return null;

            WebFolderItemInfo item = null;
            StringBuilder errors = new StringBuilder();
            int pos = 0;
            while (pos < s.Length) {
                // The key is the text up to the next '='. A later '=' stays in the value, because
                // the value loop stops only at ';'.
                int eq = s.IndexOf('=', pos);
                if (eq < 0) {
                    // Trailing text without '=' ends the parse, and the fields read so far are
                    // kept.
                    errors.AppendFormat("Record without '=': '{0}'. ", s.Substring(pos));
                    break;
                }
                string key = s.Substring(pos, eq - pos);
                StringBuilder value = new StringBuilder();
                pos = eq + 1;
                while (pos < s.Length) {
                    char c = s[pos++];
                    // A lone ';' ends the value, and ";;" is one literal ';'. For "n=a;;b;", the
                    // loop reads 'a', turns ";;" into ';', reads 'b', and the final ';' at the end
                    // stops it, giving "a;b". A value with no closing ';' runs to the end of the
                    // text.
                    if (c == ';') {
                        if (pos >= s.Length || s[pos] != ';')
                            break;
                        pos++;
                    }
                    value.Append(c);
                }

                // Only the first record decides the class. If it is not a known t record, a base
                // item is made and an error is noted; a first record that isn't t still goes on to
                // SetField, while an unknown t record is dropped.
                if (item == null) {
                    item = key == "t" ? Create(value.ToString()) : null;
                    if (item == null) {
                        item = new WebFolderItemInfo();
                        errors.AppendFormat("Unknown type '{0}={1}'. ", key, value);
                    }
                    if (key == "t")
                        continue;
                }
                // A later t record has no case in SetField and is reported as unreadable.
                if (!item.SetField(key, value.ToString()))
                    errors.AppendFormat("Can't read '{0}={1}'. ", key, value);
            }

            // The item is still null here only when the very first record lacked '=', e.g. "abc".
            if (item == null)
                item = new WebFolderItemInfo();
            if (errors.Length > 0)
                item.Errors = errors.ToString().TrimEnd();
            return item;
        }

        private bool SetField(string key, string value) {
            long number;
            DateTime date;
            switch (key) {
                case "n": this.Name = value; return true;
                case "p": this.Path = value; return true;
                case "id": this.ResourceId = value; return true;
                case "du": this.DownloadUrl = value; return true;
                case "c": this.Complete = value == "1"; return true;
                case "s":
                    if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                        return false;
                    this.Size = number;
                    return true;
                case "st":
                    if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                        return false;
                    this.ShareType = (WebFolderItemShareType)number;
                    return true;
                case "da":
                case "dm":
                    // RoundtripKind reads a trailing Z as Utc and an offset as Local, matching
                    // what "o" wrote.
                    if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date))
                        return false;
                    if (key == "da")
                        this.DateAdded = date;
                    else
                        this.DateModified = date;
                    return true;
            }

            // Records the subclasses add to the text form.
            WebFileInfo file = this as WebFileInfo;
            WebFolderInfo folder = this as WebFolderInfo;
            WebFavoriteInfo favorite = this as WebFavoriteInfo;
            if (key == "ct" && file != null) {
                file.ContentType = value;
                return true;
            }
            if (key == "url" && favorite != null) {
                favorite.Url = value;
                return true;
            }
            // A cat value that fails to parse falls through to false and is reported as
            // unreadable.
            if (key == "cat" && folder != null && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) {
                folder.CategoryType = (WebFolderCategoryType)number;
                return true;
            }
            return false;
        }
    }
}
