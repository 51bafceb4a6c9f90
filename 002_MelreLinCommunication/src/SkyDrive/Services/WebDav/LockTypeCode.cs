/*
 * Lock types a lock request can name: Write or Transaction.
 */
using System;
using System.Xml.Serialization;

namespace MelreLin.Communication.SkyDrive.Services.WebDav {
    [System.SerializableAttribute()]
    public enum LockTypeCode {
        
        Write,

        Transaction
    }
}
