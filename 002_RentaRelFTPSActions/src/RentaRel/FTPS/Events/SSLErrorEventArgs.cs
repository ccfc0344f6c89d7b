/*
 * Carries an SSL error's code and its Fatal and Remote flags as event data, set once in the
 * constructor and read-only afterwards.
 */
using System;

namespace RentaRel.FTPS.Events
{
    internal sealed class SSLErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; private set; }

        public bool Fatal { get; private set; }

        public bool Remote { get; private set; }

        public SSLErrorEventArgs(int ErrorCode, bool Fatal, bool Remote)
        {
            this.ErrorCode = ErrorCode;
            this.Fatal = Fatal;
            this.Remote = Remote;
        }
    }
}
