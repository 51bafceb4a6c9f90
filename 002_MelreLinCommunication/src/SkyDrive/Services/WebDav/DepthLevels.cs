/*
 * Values for the WebDAV Depth request header, kept as strings so they are sent exactly as written,
 * including the comma-suffixed noroot forms.
 */
using System.Xml.Serialization;
using System.Xml.Schema;

namespace MelreLin.Communication.SkyDrive.Services.WebDav {
    public static class DepthLevels {

        public const string Zero = "0";

        public const string One = "1";

        public const string OneExcludingRoot = "1,noroot";

        public const string Infinity = "infinity";

        public const string InfinityExcludingRoot = "infinity,noroot";
    }
}
