/*
 * Turns folder item strings into client values: a sharing-level string becomes a
 * WebFolderItemShareType, and an entry's Type decides whether the entry is a folder.
 */
using System;

using MelreLin.Communication.SkyDrive.Services.UsersService;

namespace MelreLin.Communication.SkyDrive.Client
{
    internal static class WebFolderItemHelper
    {
        public static WebFolderItemShareType ParseShareType(string sharingLevel)
        {
            if (string.IsNullOrEmpty(sharingLevel))
            {
                return WebFolderItemShareType.None;
            }

            var shareType = WebFolderItemShareType.None;
            // The text is lower-cased with the current culture and then matched exactly. For
            // example, "PublicUnlisted" becomes publicunlisted and maps to MyNetwork. Unknown
            // levels match no case and return None, as empty or null input does.
            switch (sharingLevel.ToLower())
            {
                case "public":
                case "publicshared":
                    shareType = WebFolderItemShareType.Public;
                    break;

                case "publicunlisted":
                    shareType = WebFolderItemShareType.MyNetwork;
                    break;

                case "shared":
                    shareType = WebFolderItemShareType.PeopleSelected;
                    break;

                case "private":
                    shareType = WebFolderItemShareType.Private;
                    break;
            }

            return shareType;
        }

        public static bool ParseIsFolder(FolderItemEntry folderItem)
        {
            // Both Library and Folder count as folders, compared ordinally with case ignored; any
            // other Type is not a folder. A null entry or a null Type throws.
            var isFolder =
                folderItem.Type.Equals("Library", StringComparison.OrdinalIgnoreCase) ||
                folderItem.Type.Equals("Folder", StringComparison.OrdinalIgnoreCase);
            return isFolder;
        }
    }
}
