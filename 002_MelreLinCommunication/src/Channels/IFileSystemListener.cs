/*
 * Declares handlers whose signatures match the FileSystemEventHandler and RenamedEventHandler
 * delegates, so one implementer can take change, create, delete and rename events.
 */
using System.IO;

namespace MelreLin.Communication.Channels {
    interface IFileSystemListener
    {
        void FileSystemChanged(object sender, FileSystemEventArgs e);

        void FileSystemCreated(object sender, FileSystemEventArgs e);

        void FileSystemDeleted(object sender, FileSystemEventArgs e);

        void FileSystemRenamed(object sender, RenamedEventArgs e);
    }
}
