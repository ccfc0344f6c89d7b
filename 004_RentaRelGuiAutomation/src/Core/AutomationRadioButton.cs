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
            // BS_RADIOBUTTON is tested as a bit mask, so any button style that sets this bit is
            // treated as a radio button, not only an exact style value.
            return (WindowsAPI.GetWindowStyle(hWnd) & WindowStyles.BS_RADIOBUTTON) != 0;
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
