using System;
using System.Runtime.InteropServices;
using RentaRel.GuiAutomation.ApiWrapper;
using RentaRel.GuiAutomation.Description;
using RentaRel.GuiAutomation.Filters;

namespace RentaRel.GuiAutomation.Core
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    ///  Unlike most win32 controls, menu windows do not contain the entire hierarchy of parent(s)/child(ren) in a single handle
    /// </summary>
    
    
	[ComVisible(true)]
	public class AutomationSystemMenuWin : AutomationWinControl
	{
        internal AutomationSystemMenuWin(IntPtr hWnd) : base(hWnd)
        {
        }

        /// <summary>
        /// Returns the top-level control at the given point - which might be arbitrarily nested
        /// </summary>
        protected internal override AutomationControl ControlAtPoint(AutomationPoint target, Boolean recursive, Boolean raiseExceptions)
        {
            // must check whether my owner window has a menu. we are the popup part of it!
            AutomationMenu popup = PopupMenu;
            // The owner window's menu replaces this control's own PopupMenu whenever an owner is
            // found. MainMenu takes precedence and PopupMenu is only the fallback.
            AutomationWindow rootWindow = GetWindow();
            if (rootWindow != null)
            {
                popup = rootWindow.MainMenu;
                if (popup == null)
                {
                    popup = rootWindow.PopupMenu;

                }
            }

            if (popup != null)
            {
                // False suppresses exceptions here, so a miss in the menu falls through to the
                // base lookup instead of failing.
                AutomationControl result = popup.ControlAtPoint(target, recursive, false);
                if (result != null)
                {
                    return result;
                }
            }

            return base.ControlAtPoint(target, recursive, raiseExceptions);
        }

        #region internally used stuff

        // checks whether the window handle can be represented by this type
        // by checking whether its window class is the menu class
        // only to be used internally (see WrapperFactory)
        internal static Boolean CanWrapWindowHandle(IntPtr hWnd)
        {
            // "#32768" is the window class of a popup menu window.
            return WindowsAPI.GetWindowClass(hWnd) == "#32768";
        }

        // overriden to locate the window that owns this menu
        public override AutomationWindow GetWindow()
        {
            // Menu popups are owned rather than parented windows, so the owner chain is followed
            // to its root. A zero handle means there is no owner and gives null.
            var ownerHWnd = WindowsAPI.GetRootOwner(WindowHandle);
            if (ownerHWnd != IntPtr.Zero)
            {
                return WrapperFactory.WrapWindow(ownerHWnd) as AutomationWindow;
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Developer method - not supposed to be called directly from generated scripts
        /// Overriden to get a more friendly output for journalling.
        /// </summary>
        public override string ToString()
        {
            return "Menu Popup";
        }
	}
}
