/*
 * Lock scopes: Exclusive and Shared as in WebDAV, plus Local.
 */
using System;
using System.Xml.Serialization;

namespace MelreLin.Communication.SkyDrive.Services.WebDav {
    [System.SerializableAttribute()]
    public enum LockScopeCode {
        
        Exclusive,
        
        Shared,

        Local
    }
}
