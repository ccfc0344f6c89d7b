using System;
using System.Runtime.InteropServices;

using RentaRel.GuiAutomation.ApiWrapper;

namespace RentaRel.GuiAutomation.Core
{
    /// <summary>
    /// The AutomationRadioButton wraps a standard radio button control.
    /// </summary>
    // DO NOT REMOVE OR CHANGE THIS GUID!
    // This GUID can be considered 'internal', but the registry keys created by REGASM and the binary .tlb that TypeLibConverter generates rely upon
    // this value. Leave it or the production installer might fail for lack of a Guid collision.
    [Guid("FBB02E92-D349-4e3f-A80C-9F9A51EC8EB8")]
    [ComVisible(true)]
    public class AutomationRadioButton : AutomationButton
    {
        internal static new bool CanWrapWindowHandle(IntPtr hWnd)
        {
            // The button type is the value in the style's low bits, not a flag: only the radio
            // button types match, not a three-state check box or a group box that share its bit.
            var buttonType = WindowsAPI.GetWindowStyle(hWnd) & WindowStyles.BS_TYPEMASK;
            return buttonType == WindowStyles.BS_RADIOBUTTON || buttonType == WindowStyles.BS_AUTORADIOBUTTON;
        }

        /// <summary>
        /// Constructor, called internally by the AutomationSystem object
        /// </summary>
        /// <param name="hWnd">Handle to radio button</param>
        internal AutomationRadioButton(IntPtr hWnd) 
            : base(hWnd)
        {
        }
    }
}
