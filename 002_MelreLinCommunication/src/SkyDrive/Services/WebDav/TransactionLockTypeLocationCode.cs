/*
 * Single-member enum giving Local as the transaction lock location.
 */
using System.Xml.Serialization;

namespace MelreLin.Communication.SkyDrive.Services.WebDav {
    public enum TransactionLockTypeLocationCode {
        
        Local,
    }
}
