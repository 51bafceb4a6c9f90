/*
 * Lists the categories a folder can have, with None as the zero default.
 */
namespace MelreLin.Communication.SkyDrive.Client {
    public enum WebFolderCategoryType {
        None,
        Documents,
        Favorites,
        Photos,
    }
}
