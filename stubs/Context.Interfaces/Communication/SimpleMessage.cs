// Stands in for the host framework's Context.Interfaces.Communication.SimpleMessage.
using System.Collections.Generic;

namespace Context.Interfaces.Communication
{
    /// <summary>
    /// What a channel's Receive returns and its Send takes: an item's source address, its target,
    /// the command (null, "" or "Copy" = create/upload, "Rename", "Move", "Delete") and the file
    /// contents as attachments.
    /// </summary>
    public class SimpleMessage
    {
        private readonly List<MessageAttachment> attachments = new List<MessageAttachment>();

        public string From { get; set; }

        public string To { get; set; }

        public string Command { get; set; }

        public IList<MessageAttachment> Attachments
        {
            get { return this.attachments; }
        }

        /// <summary>
        /// Returns source itself when it is a SimpleMessage; null or any other object gives an empty
        /// message (no command, no attachments), which a channel's Send takes as "create the folder".
        /// </summary>
        public static SimpleMessage ToSimpleMessage(object source)
        {
            return source as SimpleMessage ?? new SimpleMessage();
        }
    }
}
