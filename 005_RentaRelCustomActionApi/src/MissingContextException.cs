/*
 * Thrown when a BaseAction helper needs a host context that is not set. It is not an
 * ActionException, so ExecuteWrapper reports it as unexpected and OnValidate lets it escape.
 */
using System;
using System.Runtime.Serialization;

namespace RentaRel.CustomActionApi
{
    [Serializable]
    public sealed class MissingContextException : Exception
    {
        public MissingContextException()
        {
        }

        public MissingContextException(string message)
            : base(message)
        {
        }

        public MissingContextException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Private because the class is sealed; only serialization uses it.
        /// </summary>
        private MissingContextException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
