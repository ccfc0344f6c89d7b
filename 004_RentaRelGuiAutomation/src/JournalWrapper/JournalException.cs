/*
 * Exception for journal wrapper errors, derived from WinApiException, with constructors that pass
 * their arguments on to the base class.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using RentaRel.GuiAutomation.ApiWrapper;
using Microsoft.Win32.SafeHandles;

namespace RentaRel.GuiAutomation.JournalWrapper
{
	[Serializable]
  public class JournalException : WinApiException
	{
		public JournalException()
		{
		}

    public JournalException(string message, Exception inner) : base(message, inner)
    {
    }

    public JournalException(string message)
      : base(message, true)
    {
    }

    /// <summary>
    /// Rebuilds the exception from serialized data, which the Serializable attribute relies on.
    /// </summary>
    protected JournalException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    { }
  }
}
