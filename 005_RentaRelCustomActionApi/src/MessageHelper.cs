/*
 * Converts the library's MessageType to the host's StatusType for SendMessage; Verbose becomes the
 * host's debug status.
 */
using System;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.CustomActionApi
{
    internal static class MessageHelper
    {
        public static StatusType ToStatusType(MessageType type)
        {
            switch (type)
            {
                case MessageType.Error:
                    return StatusType.stError;
                case MessageType.Information:
                    return StatusType.stInformation;
                case MessageType.Success:
                    return StatusType.stSuccess;
                case MessageType.Warning:
                    return StatusType.stWarning;
                case MessageType.Verbose:
                    return StatusType.stDebug;
                default:
                    // Values outside the five base members, such as a cast integer, throw
                    // ActionException; alias names like Info share a base value and map normally.
                    throw new ActionException("Invalid MessageType " + Enum.GetName(typeof(MessageType), type));
            }
        }
    }
}
