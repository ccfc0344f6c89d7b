/*
 * Treats a window handle as a document window when its style has every WS_TILEDWINDOW bit set.
 */
using System;
using System.Runtime.InteropServices;
using RentaRel.GuiAutomation.ApiWrapper;

namespace RentaRel.GuiAutomation.Core;

/// <summary>
/// Represents the a document (sub-) window
/// </summary>
[ComVisible(true)]
[Guid("3A74EA13-C402-409d-8B95-9C0DF67F0AC9")]
public class AutomationDocumentWindow : AutomationWindow
{
  internal AutomationDocumentWindow(IntPtr hWnd)
    : base(hWnd)
  {
  }

  internal static bool CanWrapWindowHandle(IntPtr hWnd)
  {
    // The mask-and-compare rejects a window that has only some of the WS_TILEDWINDOW bits.
    return (WindowsAPI.GetWindowStyle(hWnd) &
            WindowStyles.WS_TILEDWINDOW) == WindowStyles.WS_TILEDWINDOW;
  }
}
