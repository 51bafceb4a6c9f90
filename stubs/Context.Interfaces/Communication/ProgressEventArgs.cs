// Stands in for the host framework's Context.Interfaces.Communication.ProgressEventArgs.
using System;

namespace Context.Interfaces.Communication
{
    /// <summary>Progress of one transfer; a handler sets Cancel to abort it.</summary>
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(string name, string address, long bytesSent, long totalBytesToSend, string operation)
        {
            this.Name = name;
            this.Address = address;
            this.BytesSent = bytesSent;
            this.TotalBytesToSend = totalBytesToSend;
            this.Operation = operation;
        }

        public string Name { get; private set; }

        public string Address { get; private set; }

        public long BytesSent { get; private set; }

        public long TotalBytesToSend { get; private set; }

        /// <summary>"Uploading" or "Downloading".</summary>
        public string Operation { get; private set; }

        public bool Cancel { get; set; }
    }
}
