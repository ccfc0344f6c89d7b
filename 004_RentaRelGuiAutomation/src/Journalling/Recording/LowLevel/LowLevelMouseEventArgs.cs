/*
 * Reports a low-level mouse event as a point and a window message, both fixed at construction;
 * handlers can set IgnoreEvent to flag it.
 */
using System;

using RentaRel.GuiAutomation.ApiWrapper;
using RentaRel.GuiAutomation.ApiWrapper.WindowsVisual;


namespace RentaRel.GuiAutomation.Journalling.Recording.LowLevel
{
  public class LowLevelMouseEventArgs : EventArgs
  {
    POINT point;
    WindowMessage message;
    bool ignore;

    internal LowLevelMouseEventArgs(POINT aPoint, int aMessage)
    {
      point = aPoint;
      // The cast never fails, so an integer with no named WindowMessage member is kept as that
      // number.
      message = (WindowMessage)aMessage;
    }

    public int X
    {
      get { return point.X; }
    }

    public int Y
    {
      get { return point.Y; }
    }

    public WindowMessage Message
    {
      get { return message; }
    }

    public bool IgnoreEvent
    {
      get { return ignore; }
      set { ignore = value; }
    }
  }
}
