/*
 * Exception for expected action failures: ExecuteWrapper logs its message as a plain error, and
 * OnValidate reports it as a validation error instead of letting it escape.
 */
using System;
using System.Runtime.Serialization;

namespace RentaRel.CustomActionApi
{
    [Serializable]
    public class ActionException : Exception
    {
        public ActionException()
        {
        }

        public ActionException(string message)
            : base(message)
        {
        }

        public ActionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor, protected so that derived exception types can chain to it.
        /// </summary>
        protected ActionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
