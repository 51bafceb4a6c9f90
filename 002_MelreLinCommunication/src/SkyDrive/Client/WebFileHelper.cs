/*
 * Reads file details from a FolderItemEntry: the entry's Type string becomes a
 * WebFileCategoryType, and its Content type string is returned as is.
 */
using System;

using MelreLin.Communication.SkyDrive.Services.UsersService;

namespace MelreLin.Communication.SkyDrive.Client
{
    internal static class WebFileHelper
    {
        public static WebFileCategoryType ParseCategoryType(FolderItemEntry folderItem)
        {
            // Parsing ignores case. It throws if the entry is null, if Type is null, or if Type
            // names no member, because there is no fallback value.
            var categoryType = (WebFileCategoryType)Enum.Parse(
                typeof(WebFileCategoryType), folderItem.Type, true);
            return categoryType;
        }

        public static string ParseContentType(FolderItemEntry folderItem)
        {
            // Unlike ParseCategoryType, this returns null when the entry or its Content is missing
            // instead of throwing.
            var contentType = folderItem != null && folderItem.Content != null ? folderItem.Content.Type : null;
            return contentType;
        }
    }
}
