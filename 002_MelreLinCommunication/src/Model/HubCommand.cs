/*
 * Plain data object for a command sent to an address and channel with optional string parameters;
 * it has no logic.
 */
using System;
using System.Xml.Serialization;

namespace MelreLin.Communication.Model
{
    public class HubCommand
    {
        public string Id { get; set; }
        public DateTime Date { get; set; }
        public string Command { get; set; }
        public string Address { get; set; }
        public string Channel { get; set; }
        public string[] Parameters { get; set; }
    }
}
