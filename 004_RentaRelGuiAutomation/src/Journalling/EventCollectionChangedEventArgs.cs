/*
 * Carries the index of the changed event together with its collection; both are set once at
 * construction and exposed read-only to handlers.
 */
using System;

namespace RentaRel.GuiAutomation.Journalling
{
	public class EventCollectionChangedEventArgs : EventArgs
	{
		private int _eventIndex;
		private EventCollection _collection;

		public int ChangedEventIndex
		{
			get { return _eventIndex; } 
		}

		public EventCollection Collection
		{
			get { return _collection; }
		}

		public EventCollectionChangedEventArgs(int eventIndex, EventCollection collection)
		{
			_eventIndex = eventIndex;
			_collection = collection;
		}
	}
}
