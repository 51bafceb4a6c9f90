/*
 * Sorts a folder entry into Documents, Favorites or Photos by looking for keywords in its Category
 * text. A null entry, an empty category or a category with no keyword gives None.
 */
using System;

using MelreLin.Communication.SkyDrive.Services.UsersService;

namespace MelreLin.Communication.SkyDrive.Client
{
    internal static class WebFolderHelper
    {
        public static WebFolderCategoryType ParseCategoryType(FolderItemEntry folderItem)
        {
            var categoryType = WebFolderCategoryType.None;

            if (folderItem != null && !string.IsNullOrEmpty(folderItem.Category))
            {
                var category = folderItem.Category.ToUpperInvariant();
                // The first match wins, so "Document Photos" gives Documents. The invariant
                // upper-casing makes the match ignore case. Contains matches substrings, so
                // "PhotoAlbums" also gives Photos.
                if (category.Contains("DOCUMENT"))
                {
                    categoryType = WebFolderCategoryType.Documents;
                }
                else if (category.Contains("FAVORITE"))
                {
                    categoryType = WebFolderCategoryType.Favorites;
                }
                else if (category.Contains("PHOTO"))
                {
                    categoryType = WebFolderCategoryType.Photos;
                }
            }

            return categoryType;
        }
    }
}
