/*
 * Plain data object for a command's outcome: status, message, one result string and an optional
 * item list; it has no logic.
 */
using System;
using System.Xml.Serialization;

namespace MelreLin.Communication.Model
{
    public class HubCommandResult
    {
        public string CommandId { get; set; }
        public DateTime ReceivedDate { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string Result { get; set; }
        public string[] Items { get; set; }
    }
}
