/*
 * Sharing levels that XmlSerializer writes under the clouddocuments schema namespace by member
 * name, so renaming a member changes the XML text it matches.
 */
using System;
using System.Xml.Serialization;

namespace MelreLin.Communication.SkyDrive.Services.UsersService {
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/clouddocuments")]
    [System.SerializableAttribute()]
    public enum SharingLevel {
        
        Public,
        
        PublicShared,
        
        PublicUnlisted,
        
        Shared,
        
        Private,
    }
}
