// Stands in for the host framework's Context.Interfaces.Communication.MessageAttachment.
using System;
using System.IO;

namespace Context.Interfaces.Communication
{
    /// <summary>
    /// One file of a SimpleMessage. Its contents are taken from Content, else Data, else Body;
    /// Content is seekable, at position 0, and disposed by the channel that writes it.
    /// </summary>
    public class MessageAttachment
    {
        /// <summary>The leaf name.</summary>
        public string FileName { get; set; }

        public Stream Content { get; set; }

        public byte[] Data { get; set; }

        public string Body { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public string MediaType { get; set; }
    }
}
