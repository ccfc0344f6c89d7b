using System;
using System.Runtime.InteropServices;

using RentaRel.GuiAutomation.ApiWrapper;
using RentaRel.GuiAutomation.Description;
using RentaRel.GuiAutomation.RuntimeToDef;

namespace RentaRel.GuiAutomation.Core
{
    /// <summary>
    /// Test interface for Win32 modal dialogs.
    /// This class is a subclass of AutomationWindow.  Instances of this class
    /// represent dialog boxes that pop up when an automation command triggers
    /// event handling on the target application.
    /// </summary>
    [ComVisible(true)]
    [Guid("3663F583-5125-498a-8D80-CC7A0FF7C049")]
    public class AutomationModalDialog : AutomationWindow
    {
        /// <summary>
        /// A handle counts as a dialog if its class is the native dialog class, or if either of the
        /// two style bits is set; both bits need not be present.
        /// </summary>
        internal static bool CanWrapWindowHandle(IntPtr hWnd)
        {
            return (
                       // Native dialogs
                       WindowsAPI.GetWindowClass(hWnd).Equals("#32770") ||
                       // Workballoon modal dialogs.
                       (WindowsAPI.GetWindowStyle(hWnd) & (WindowStyles.BS_CHECKBOX | WindowStyles.BS_BITMAP)) > 0);
        }

        [ComVisible(false)]
        public override ObjectDescriptionNode DescribeObject()
        {
            // The process's current modal dialog is described through the process first, then
            // through the owning window, and otherwise falls back to the base description.
            if (OwnerProcess.ModalDialog == this)
                return ObjectDescriptionNode.Property(OwnerProcess, this, "ModalDialog");
            else if (OwnerWindow != null)
                return ObjectDescriptionNode.Property(OwnerWindow, this, "ModalDialog");
            else
                return base.DescribeObject();
        }

        /// <summary>
        /// Gets the AutomationWindow instance that this modal dialog is owned by
        /// (Implemented by wrapping the root owner of this modal dialog's window).
        /// This property will be null if the dialog's owner is not wrapped as an 
        /// AutomationWindow class, or if the dialog is its own root owner.
        /// </summary>
        public AutomationWindow OwnerWindow
        {
            get
            {
                // The weak reference lets the owner wrapper be collected; a collected or invalid
                // owner is re-wrapped from the root owner handle.
                AutomationWindow owner = _cachedOwnerWindow.Target as AutomationWindow;
                if (owner == null || !owner.IsValid)
                {
                    owner = WrapperFactory.WrapWindow(WindowsAPI.GetRootOwner(this.WindowHandle)) as AutomationWindow;
                }
                // A dialog that is its own root owner reports no owner, so DescribeObject does not
                // describe it through itself.
                if (owner == this)
                    return null;
                return owner;
            }
        }

        /// <summary>
        /// Cached WeakReference to the automation window that this modal dialog is owned by.
        /// </summary>
        private WeakReference _cachedOwnerWindow = new WeakReference(null);

        internal AutomationModalDialog(IntPtr hWnd)
            : base(hWnd)
        { }
    }
}
