/*
 * Lists sharing scopes for a folder item, with None as the zero default.
 */
namespace MelreLin.Communication.SkyDrive.Client {
    public enum WebFolderItemShareType {
        None,
        Public,
        MyNetwork,
        PeopleSelected,
        Private,
    }
}
