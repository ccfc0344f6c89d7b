using System;
using System.Runtime.InteropServices;
using RentaRel.GuiAutomation.ApiWrapper;

namespace RentaRel.GuiAutomation.Core;

/// <summary>
/// Represents the desktop window
/// </summary>
[ComVisible(false)]
public class AutomationDesktopWindow : AutomationWinControl
{
  /// <summary>
  /// Cached after the first call and shared by all instances.
  /// </summary>
  private static IntPtr _desktopWindowHandle = IntPtr.Zero;

  internal AutomationDesktopWindow(IntPtr hWnd)
    : base(hWnd)
  { }

  /// <summary>
  /// Determines whether a window handle can be wrapped in an AutomationDesktopWindow.
  /// </summary>
  /// <returns>Whether the window can be wrapped in a desktop window.</returns>
  internal static bool CanWrapWindowHandle(IntPtr hWnd)
  {
    if (_desktopWindowHandle == IntPtr.Zero)
      _desktopWindowHandle = WindowsAPI.GetDesktopWindow();
    // Matches the desktop itself, any window whose root is the desktop, or the "progman" class,
    // compared case-insensitively.
    return (_desktopWindowHandle == hWnd) || (WindowsAPI.GetRootWindow(hWnd) == _desktopWindowHandle) ||
           WindowsAPI.GetWindowClass(hWnd).Equals("progman",
             StringComparison.CurrentCultureIgnoreCase);
  }

  public override string ToString()
  {
    return "Desktop Window";
  }
}
