using System;
using System.Runtime.InteropServices;
using RentaRel.GuiAutomation.ApiWrapper;
using RentaRel.GuiAutomation.Description;
using RentaRel.GuiAutomation.Filters;

namespace RentaRel.GuiAutomation.Core
{
    /// <summary>
    /// Encapsulates a windows toolbar control and gives access to its buttons
    /// </summary>
    [Guid("93B59000-662F-4575-9A56-D825B87870BF")]
    [ComVisible(true)]
	public class AutomationToolbar : AutomationWinControl, IAutomationDescribable
    {
        /// <summary>
        /// Number of buttons in tool bar
        /// </summary>
        public Int32 ButtonCount
        {
            get
            {
                // ButtonCount asks the control on every read and is not cached, so loops that use
                // it see buttons that are added or removed.
                return (Int32)SendWindowMessage(Win32Const.TB_BUTTONCOUNT, new IntPtr(0), new IntPtr(0));
            }
        }

        /// <summary>
        /// Get a toolbar button by zero-index
        /// </summary>
        public AutomationToolButton GetButton(Int32 index)
        {            
            ValidateObjectExistence();
            return InternalGetButton(index);
        }

        /// <summary>
        /// Get a toolbar button by name
        /// </summary>
        public AutomationToolButton GetButtonByName(String name)
        {            
            ValidateObjectExistence();
            for (Int32 i = 0; i < ButtonCount; ++i)
            {
                AutomationToolButton result = InternalGetButton(i);
                // A name match needs a valid button, and the comparison is exact and case
                // sensitive. The first match wins.
                if (result.IsValid && result.Caption == name)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Get a toolbar button by command id
        /// </summary>
        public AutomationToolButton GetButtonByCommand(Int32 cmd)
        {
            // This lookup does not call ValidateObjectExistence first. Duplicate command ids give
            // the first button in index order.
            for (Int32 i = 0; i < ButtonCount; ++i)
            {
                AutomationToolButton result = InternalGetButton(i);
                if (result.CommandId == cmd)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Get the toolbar button at the given point
        /// </summary>
        public AutomationToolButton ButtonAtPoint(AutomationPoint aPoint)
        {
            if (aPoint == null)
            {
                throw new ArgumentNullException("aPoint");
            }

            // The point is converted to client-relative coordinates before the hit test. A
            // negative or out-of-range index means no button was hit, and the result is null.
            Int32 idx = ToolbarWrapper.ButtonHittest(WindowHandle, aPoint.RelativeTo(this).Point);
            if (idx >= 0 && idx < ButtonCount)
            {
                return GetButton(idx);
            }

            return null;
        }

        /// <summary>
        /// Returns the top-level control at the given point - which might be arbitrarily nested
        /// </summary>
        protected internal override AutomationControl ControlAtPoint(AutomationPoint target, Boolean recursive, Boolean raiseExceptions)
        {
            AutomationControl result = base.ControlAtPoint(target, recursive, raiseExceptions);

            // Button refinement only happens when the base lookup stops at the toolbar itself, so
            // child windows that are hit keep priority.
            if (result == this)
            {
                AutomationToolButton btn = ButtonAtPoint(target);
                if (btn != null)
                {
                    return btn;
                }
            }

            return result;
        }

        #region internally used stuff

        // checks whether the window handle can be represented by this type
        // by determining whether the handle reports a plausible number of toolbar buttons
        // only to be used internally (see WrapperFactory)
        internal static Boolean CanWrapWindowHandle(IntPtr hWnd)
        {
            String cls = WindowsAPI.GetWindowClass(hWnd);
            // Rebar windows also answer TB_BUTTONCOUNT, so they are excluded by class name before
            // the count test.
            if (cls.Contains("ReBar"))
            {
                return false;
            }

            Int32 btnCount = ((IntPtr)WindowsAPI.SendMessage(hWnd, WindowMessage.TB_BUTTONCOUNT,IntPtr.Zero,IntPtr.Zero)).ToInt32();
            // Counts of 0 or 100 and above are treated as not a toolbar.
            return btnCount > 0 && btnCount < 100;
        }

        internal AutomationToolbar(IntPtr hWnd)
            : base(hWnd)
        {
        }
        #endregion

        #region IAutomationDescribable Implementation

        /// <summary>
        /// The suggested variable name to use when recording variables for this control (in VBScript).
        /// </summary>
        [ComVisible(false)]
        public override string SuggestedVariableName
        {
            get
            {
                return "toolbar";
            }
        }

        #endregion
        private AutomationToolButton InternalGetButton(Int32 index)
        {
            // The index is checked against the live count, and out-of-range values throw instead
            // of returning null.
            if (index < 0 || index >= ButtonCount)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            var info = ToolbarWrapper.GetToolbarButton(WindowHandle, index);
            return new AutomationToolButton(this, info.idCommand, index);
        }
    }
}
