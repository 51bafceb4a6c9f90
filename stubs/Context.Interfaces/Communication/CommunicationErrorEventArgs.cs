// Stands in for the host framework's Context.Interfaces.Communication.CommunicationErrorEventArgs.
using System;

namespace Context.Interfaces.Communication
{
    /// <summary>A channel's failure, such as a failed scan, for the hub to report.</summary>
    public class CommunicationErrorEventArgs : EventArgs
    {
        public CommunicationErrorEventArgs(Exception exception)
        {
            this.Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
