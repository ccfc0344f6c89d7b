using System;

namespace RentaRel.CustomActionApi
{
    public enum MessageType
    {
        Error = 0,
        Warning = 1,
        Information = 2,
        Success = 3,
        /// <summary>
        /// Detailed output, sent to the host as debug messages.
        /// </summary>
        Verbose = 4,

        // The actions use these names for the same members.
        mtError = Error,
        mtWarning = Warning,
        mtInformation = Information,
        Info = Information,
        Notification = Information,
        Status = Success,
        Complete = Success,
        Detail = Verbose,
        mtDetail = Verbose,
    }

    public enum OutputType
    {
        StandardOut = 0,
        StandardErr = 1,
    }

    /// <summary>
    /// The numbers differ from ArgQuoteType, so CommandLineBuilder converts by name.
    /// </summary>
    public enum Quoting
    {
        None = 0,
        AutoDouble = 1,
        AutoSingle = 2,
        Double = 3,
        Single = 4,
    }
}
