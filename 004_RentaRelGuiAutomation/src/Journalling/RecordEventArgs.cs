/*
 * Wraps one new event message for handlers, which can set DiscardEvent to ask that it be dropped;
 * the hash combines the message hash with that flag.
 */
using System;

namespace RentaRel.GuiAutomation.Journalling
{
	public class RecordEventArgs : EventArgs
	{
		EventMsg _newMessage;
		bool _abort = false;

		public EventMsg NewEventMessage
		{
			get { return _newMessage; }
		}

    public override int GetHashCode() {
      return _newMessage.GetHashCode() ^ _abort.GetHashCode();
    }
		public bool DiscardEvent
		{
			get { return _abort; }
			set
			{
				_abort = value;
			}
		}

		public RecordEventArgs(EventMsg newMessage)
		{
			_newMessage = newMessage;
		}
	}
}
