using System;

namespace RentaRel.FTPS
{
    /// <summary>
    /// A failure of an FTPS operation other than a command the server refused.
    /// </summary>
    internal sealed class FTPSOperationException : Exception
    {
        public FTPSOperationException(string message)
            : base(message)
        {
        }

        public FTPSOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
