using System.Collections.Generic;
using System.IO;
using Mono.Unix;

namespace MelreLin
{
    /// <summary>
    /// Folder links under the root folder. On Windows a link is a junction; here it is the file
    /// system's own directory link (a symbolic link), which Mono reports with the ReparsePoint
    /// attribute and makes and reads through Mono.Posix.
    /// </summary>
    internal static class JunctionPoint
    {
        /// <summary>Links junctionPath to the existing folder targetDir.</summary>
        public static void Create(string junctionPath, string targetDir)
        {
            if (!Directory.Exists(targetDir))
                throw new DirectoryNotFoundException("Folder not found: " + targetDir);
            if (Directory.Exists(junctionPath) || File.Exists(junctionPath))
                throw new IOException("A file or folder with this name already exists: " + junctionPath);

            new UnixDirectoryInfo(targetDir).CreateSymbolicLink(junctionPath);
        }

        /// <summary>Removes the link only; the folder it points to stays.</summary>
        public static void Delete(string junctionPath)
        {
            if (!IsJunction(new DirectoryInfo(junctionPath)))
                throw new IOException("Not a folder link: " + junctionPath);

            new UnixSymbolicLinkInfo(junctionPath).Delete();
        }

        /// <summary>
        /// Adds every link found under root (root itself included) as link path → target path,
        /// going at most maxDepth folder levels down and never into a link. Returns true when an
        /// entry was added or its target changed.
        /// </summary>
        public static bool CrawlReparsePoints(DirectoryInfo root, Dictionary<string, string> junctions, int maxDepth)
        {
            if (IsJunction(root))
                return Add(junctions, root.FullName);

            bool changed = false;
            if (maxDepth > 0)
            {
                foreach (var dir in root.GetDirectories())
                    changed |= CrawlReparsePoints(dir, junctions, maxDepth - 1);
            }
            return changed;
        }

        private static bool IsJunction(DirectoryInfo dir)
        {
            // A missing path reads as -1, every flag set.
            var attributes = dir.Attributes;
            return (int)attributes != -1 && (attributes & FileAttributes.ReparsePoint) != 0;
        }

        private static bool Add(Dictionary<string, string> junctions, string junctionPath)
        {
            var link = new UnixSymbolicLinkInfo(junctionPath);
            var target = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(junctionPath), link.ContentsPath));

            string known;
            if (junctions.TryGetValue(junctionPath, out known) && known == target)
                return false;
            junctions[junctionPath] = target;
            return true;
        }
    }
}
