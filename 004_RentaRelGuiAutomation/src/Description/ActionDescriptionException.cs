using System;

namespace RentaRel.GuiAutomation.Description
{
    /// <summary>
    /// The exception that is thrown when there is an error converting from the
    /// internal description node format to an action description format such as
    /// valid javascript code.
    /// </summary>
    [Serializable]
    public class ActionDescriptionException : AutomationException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ActionDescriptionException()
            : base()
        { }
      
        /// <summary>
        /// Constructor
        /// </summary>
        public ActionDescriptionException(String message)
            : base(message)
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        public ActionDescriptionException(String message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        protected ActionDescriptionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
