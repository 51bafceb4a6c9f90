/*
 * WebDAV and HTTP method names kept as string constants for setting a request's method.
 */
namespace MelreLin.Communication.SkyDrive.Services.WebDav {
    public static class WebDavMethods {

        public const string PROPFIND = "PROPFIND";

        public const string MKCOL = "MKCOL";

        public const string PUT = "PUT";

        public const string DELETE = "DELETE";

        public const string MOVE = "MOVE";

        public const string COPY = "COPY";
    }
}
