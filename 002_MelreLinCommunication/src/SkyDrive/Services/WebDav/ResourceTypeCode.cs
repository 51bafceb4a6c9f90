/*
 * WebDAV resource types; Collection, the only member, marks a folder.
 */
using System.Xml.Serialization;

namespace MelreLin.Communication.SkyDrive.Services.WebDav {
    public enum ResourceTypeCode {
        
        Collection,
    }
}
