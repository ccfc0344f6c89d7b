namespace RentaRel.GuiAutomation.Journalling
{
	// Base class for WM_MOUSE events
	internal abstract class MouseEvent : BaseEvent
	{
		/// <summary>
		/// Subclasses pass the raw hooked message straight to the base event.
		/// </summary>
		public MouseEvent(EventMsg initialEvent)
			: base(initialEvent)
		{
		}
	}
}
