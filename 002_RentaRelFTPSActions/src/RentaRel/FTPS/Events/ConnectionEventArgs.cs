using System;
using RentaRel.CustomActionApi;

namespace RentaRel.FTPS.Events
{
    /// <summary>
    /// Something the connection has to say, such as a setting it cannot honour.
    /// </summary>
    internal sealed class ConnectionMessageEventArgs : EventArgs
    {
        public string Message { get; private set; }

        public MessageType Type { get; private set; }

        public ConnectionMessageEventArgs(string Message, MessageType Type)
        {
            this.Message = Message;
            this.Type = Type;
        }
    }

    /// <summary>
    /// A reply line received on the control connection.
    /// </summary>
    internal sealed class ControlReceiveEventArgs : EventArgs
    {
        public string Command { get; private set; }

        public ControlReceiveEventArgs(string Command)
        {
            this.Command = Command;
        }
    }

    /// <summary>
    /// A command sent on the control connection, PASS with the password in it.
    /// </summary>
    internal sealed class ControlSendEventArgs : EventArgs
    {
        public string Command { get; private set; }

        public ControlSendEventArgs(string Command)
        {
            this.Command = Command;
        }
    }

    /// <summary>
    /// A line of a raw directory listing.
    /// </summary>
    internal sealed class MessageSentEventArgs : EventArgs
    {
        public string Message { get; private set; }

        public MessageSentEventArgs(string Message)
        {
            this.Message = Message;
        }
    }

    /// <summary>
    /// Raised as a download goes on; setting Cancel stops it.
    /// </summary>
    internal sealed class ProgressChangedEventArgs : EventArgs
    {
        public long Current { get; private set; }

        public long Total { get; private set; }

        public bool Cancel { get; set; }

        public ProgressChangedEventArgs(long Current, long Total)
        {
            this.Current = Current;
            this.Total = Total;
        }
    }
}
