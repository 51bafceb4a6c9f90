/*
 * Lists the categories a file entry can have, with None as the zero default.
 */
namespace MelreLin.Communication.SkyDrive.Client {
    public enum WebFileCategoryType {
        None,
        Document,
        Favorite,
        Photo,
        Video,
    }
}
