using System;
using System.Runtime.InteropServices;

using RentaRel.GuiAutomation.Actions;
using RentaRel.GuiAutomation.ApiWrapper;
using RentaRel.GuiAutomation.Description;
using RentaRel.GuiAutomation.Journalling;
using static RentaRel.GuiAutomation.ApiWrapper.ScrollWrapper;
using static RentaRel.GuiAutomation.ApiWrapper.WindowsVisual;

namespace RentaRel.GuiAutomation.Core
{
    /// <summary>
    /// This class represents a scrollbar in a window. Each scrollbar has one or more windows
    /// to which it belongs. In most cases, the scrollbar will either be a vertical or horizontal
    /// scrollbar inside of a window, but otherwise, may not have an owner window.
    /// </summary>
    [ComVisible(true)]
    [Guid("70D88D30-ED81-485c-A379-C45FAA327DCA")]
    public class AutomationScrollBar : AutomationControl, IAutomationScrollBar
    {
        ScrollBarDirection _barType;
        AutomationWinControl _window;
        
        /// <summary>
        /// Gets or sets the current position of the scrollbar within its assigned range
        /// </summary>
        public int Position
        {
            get
            {
                ValidateObjectExistence();
                // The bar holds only its owner window and direction, so every read queries the
                // live scroll info and nothing is cached.
                return GetScrollInfo(ScrollInfoMask.SIF_POS).nPos;
            }
            set
            {
                ValidateObjectExistence();
                if (!this.Enabled) 
                {
                    // A disabled or hidden bar (Enabled is false when not Visible) is refused, so
                    // the owner window is never sent a position change it would not accept.
                    throw new AutomationException("Cannot set position of disabled scrollbar.");
                }
                ScrollWrapper.SetScrollBarPosition(_window.WindowHandle, _barType, this.IsVertical, value);
                // The wait lets the owner window repaint and react to the new position before the
                // next call reads it back.
                _window.WaitForIdle(1000);

            }
        }

        /// <summary>
        /// Gets the maximum value for the position of the scrollbar
        /// </summary>
        public int Maximum
        {
            get 
            {
                ValidateObjectExistence();
                SCROLLINFO scrollInfo = GetScrollInfo(ScrollInfoMask.SIF_RANGE | ScrollInfoMask.SIF_PAGE);
                // The largest reachable position is nMax - nPage + 1. For example, nMin=0, nMax=99
                // and nPage=10 give a Maximum of 90.
                return (scrollInfo.nMax - (int)scrollInfo.nPage) + 1;
            }
        }

        /// <summary>
        /// Gets the minimum value for the position of the scrollbar
        /// </summary>
        public int Minimum
        {
            get 
            {
                ValidateObjectExistence();
                return GetScrollInfo(ScrollInfoMask.SIF_RANGE).nMin;
            }
        }

        /// <summary>
        /// Gets or sets the scroll position as a percentage of the total
        /// scrollbar range (from 0 to 100%)
        /// </summary>
        public int Percentage
        {
            get
            {
                ValidateObjectExistence();
                SCROLLINFO scrollInfo = GetScrollInfo(ScrollInfoMask.SIF_RANGE | ScrollInfoMask.SIF_POS | ScrollInfoMask.SIF_PAGE);
                // The percentage is taken over the reachable span nMax - nPage - nMin + 1. With
                // nMin=0, nMax=99, nPage=10 and nPos=45, this gives 100*45/90 = 50. When the page
                // covers the range, the span is 0 or less and nothing scrolls, so this reads 0.
                if (scrollInfo.nMax - (int)scrollInfo.nPage - scrollInfo.nMin + 1 <= 0)
                    return 0;
                return (int)Math.Round(((double)(100 * (scrollInfo.nPos - scrollInfo.nMin)) / (scrollInfo.nMax - (int)scrollInfo.nPage - scrollInfo.nMin + 1)));
            }

            set
            {
                ValidateObjectExistence();

                // figure out position from percentage
                SCROLLINFO scrollInfo = GetScrollInfo(ScrollInfoMask.SIF_RANGE | ScrollInfoMask.SIF_PAGE);

                if (value < 0 || value > 100)
                {
                    throw new AutomationException("Percent value must be between 0 and 100.");
                }

                // This is the inverse of the getter. With nMin=0, nMax=99, nPage=10 and value 50,
                // the result is round(50*90/100.0) + 0 = 45. The result then goes through
                // Position, so the enabled check still applies.
                int newPosition = (int) Math.Round(value * (scrollInfo.nMax - (int)scrollInfo.nPage - scrollInfo.nMin + 1) / 100.0) + scrollInfo.nMin;
                this.Position = newPosition;
            }
        }
        
        /// <summary>
        /// Returns whether the scrollbar is visible (not hidden) or not
        /// </summary>
        public override bool Visible
        {
            get
            {
                SCROLLBARINFO info = ScrollWrapper.GetScrollBarInfo(_window.WindowHandle, _barType);
                // rgstate[0] holds the state of the bar as a whole; the other entries describe its
                // parts.
                return ((info.rgstate[0]
                    &(ScrollState.STATE_SYSTEM_OFFSCREEN | ScrollState.STATE_SYSTEM_INVISIBLE)) == 0);
            }
        }

        /// <summary>
        /// Returns whether the scrollbar is enabled or not
        /// </summary>
        public bool Enabled
        {
            get
			{
				if (!this.Visible)
				{
					return false;
				}

                SCROLLBARINFO info =  ScrollWrapper.GetScrollBarInfo(_window.WindowHandle, _barType);
                return ((info.rgstate[0]
                    &(ScrollState.STATE_SYSTEM_UNAVAILABLE)) == 0);
            }
        }

        /// <summary>
        /// Gets whether the scrollbar is vertical or not
        /// </summary>
        public bool IsVertical
        {
            get { return _barType == ScrollBarDirection.SB_VERT; }
        }
        
        /// <summary>
        /// Gets whether the scrollbar is horizontal or not
        /// </summary>
        public bool IsHorizontal
        {
            get { return !IsVertical; }
        }

        /// <summary>
        /// Gets the bounds of the scrollbar
        /// </summary>
        public override AutomationRect Bounds
        {
            get
            {              
                RECT windowClient = WindowsVisual.GetClientRect(_window.WindowHandle);

                RECT rect = new RECT();
                if (this.IsVertical)
                {
                    rect.Top = windowClient.Top;
                    rect.Left = windowClient.Right;
                    rect.Bottom = windowClient.Bottom;
                    // The bounds are computed rather than queried: the bar is assumed to sit
                    // directly outside the client area, at the system metric width.
                    rect.Right = rect.Left + SystemMetrics.GetVerticalScrollBarWidth();
                }
                else
                {
                    rect.Top = windowClient.Bottom;
                    rect.Left = windowClient.Left;
                    rect.Right = windowClient.Right;
                    rect.Bottom = rect.Top + SystemMetrics.GetHorizontalScrollBarHeight();
                }

                return new AutomationRect(rect, _window);
            }
        }

        /// <summary>
        /// Tests whether a point exists inside the scrollbar
        /// </summary>
        /// <param name="target">The point to test</param>
        /// <returns>True if the point exists inside the control.</returns>
        public override bool HitTest(AutomationPoint target)
        {   
            // Hit testing uses the owner window's non-client hit code, so only points that window
            // reports as being on this bar's direction count.
            HitTestResult result = _window.SendNCHitTest(target);
            if (this.IsVertical)
            {
                return result == HitTestResult.HTVSCROLL;
            }
            return result == HitTestResult.HTHSCROLL;
        }

        public override AutomationWindow GetWindow()
        {
            return _window.GetWindow();
        }
        
        #region IAutomationControl implementations

        /// <summary>
        /// If the passed-in point falls within this scrollbar, returns this object.
        /// Throws an exception if raiseExceptions is true and there's no match.
        /// </summary>
        /// <param name="target">Point to check</param>
        /// <param name="recursive">Whether to test children (ignored for scrollbars)</param>
        /// <param name="raiseExceptions">Whether to raise exception if there's no match</param>
        /// <returns>Control at point</returns>
        protected internal override AutomationControl ControlAtPoint(AutomationPoint target, bool recursive, bool raiseExceptions)
        {
            if (this.HitTest(target))
            {
                return this;
            }

            if (raiseExceptions)
            {
                throw new ControlNotFoundException("The target point is outside the control.");
            }
        
            return null;
        }

        /// <summary>
        /// Always returns empty string
        /// </summary>
        public override string Caption
        {
            get
            {
                return string.Empty;
            }
        }       
        #endregion


        #region Action methods

        /// <summary>
        /// Performs a Mouse Click at the position specified in atPosition with the
        /// mouse modifiers mentioned in mouseState.
        /// </summary>
        /// <remarks>
        /// This performs a mouse down event at the control's location. This operation does not
        /// cause this control to move to the system foreground.
        /// Do not use this method to click in any NonClientArea parts, such as the title bar for 
        /// a window. This method is intended for Mouse clicks within a client area.
        /// This method calls <see cref="IAutomationControl.ControlAtPoint"/> 
		/// to find the destination of this click,
        /// then invokes PerformMouseDown there. This might be a child control. 
        /// For instance, if you invoke this method
        /// on a TabControl, it might actually click the "tab button" inside of it.
        /// If you wish to click the control directly, call PerformMouseDown.
        /// </remarks>
        /// <param name="atPosition">The point to click.</param>
        /// <param name="mouseState">Modifiers for this mouse action (e.g. shift/ control)</param>
        public override void PerformClickAt(AutomationPoint atPosition, MouseStateMask mouseState)
        {
            _window.PerformClickAt(atPosition, mouseState);
        }

        /// <summary>
        /// Performs a Mouse Double Click at the position specified in atPosition with the
        /// mouse modifiers mentioned in mouseState.
        /// </summary>
        /// <remarks>
        /// This performs a mouse down event at the control's location. This operation does not
        /// cause this control to move to the system foreground.
        /// Do not use this method to click in any NonClientArea parts, such as the title bar for 
        /// a window. This method is intended for Mouse clicks within a client area.
        /// This method calls <see cref="IAutomationControl.ControlAtPoint"/> 
		/// to find the destination of this click,
        /// then invokes PerformMouseDown there. This might be a child control. 
        /// For instance, if you invoke this method
        /// on a TabControl, it might actually click the "tab button" inside of it.
        /// If you wish to click the control directly, call PerformMouseDown.
        /// </remarks>
        /// <param name="atPosition">The point to click.</param>
        /// <param name="mouseState">Modifiers for this mouse action (e.g. shift/ control)</param>
        public override void PerformDoubleClickAt(AutomationPoint atPosition, MouseStateMask mouseState)
        {
            _window.PerformDoubleClickAt(atPosition, mouseState);
        }

        /// <summary>
        /// Perform a mouse drag from one point to another
        /// </summary>
        /// <param name="startPoint">The point to start the drag</param>
        /// <param name="destinationPoint">The point to end the drag</param>
        /// <param name="mouseState">Modifier for thi mouse action (e.g. shift/ control)</param>
        public override void PerformDrag(AutomationPoint startPoint, AutomationPoint destinationPoint, MouseStateMask mouseState)
        {
            _window.PerformDrag(startPoint, destinationPoint, mouseState);
        }
		
		#endregion

        /// <summary>
        /// Consults the AutomationWinControl.IsValid 
        /// property, and throws an InvalidWrapperException if it is false.
        /// </summary>
        protected override void ValidateObjectExistence()
        {
            if (!_window.IsValid)
            {
                throw new InvalidWrapperException("Parent window is no longer valid.");
            }
        }   
        
        /// <summary>
        /// Determines whether this scrollbar is equal to another object.
        /// Scrollbars are considered equal if they belong to the same
        /// parent window and orientation
        /// </summary>
        /// <param name="obj">Object to test equality</param>
        /// <returns>True if objects are considered equal</returns>
        public override bool Equals(object obj)
        {
            AutomationScrollBar comparisonBar = obj as AutomationScrollBar;
            bool result = (comparisonBar != null);
            // This is a reference comparison of the owner wrapper, so two wrappers for the same
            // window handle do not make equal scrollbars.
            result = result && comparisonBar._barType == _barType 
                        && comparisonBar._window == _window;
            return result;
        }

        /// <summary>
        /// Returns a hash code based upon the parent window and orientation
        /// </summary>
        /// <returns>A hash code, based upon the window and orientation</returns>
        public override int GetHashCode()
        {
            int hashCode = _window.GetHashCode();
            if (this.IsVertical)
            {
                // The two constants give vertical and horizontal bars of the same window different
                // hashes. This matches Equals, which compares direction.
                hashCode = hashCode ^ 267337489;
            }
            else
            {
                hashCode = hashCode ^ 251601680;
            }

            return hashCode;
        }
        
        /// <summary>
        /// Attempts to get the scrollbar for the window
        /// </summary>
        /// <param name="isVertical">True to return the verical scrollbar, false for the horizontal</param>
        /// <returns>The scrollbar, if the window has one. Otherwise, null </returns>
        internal static AutomationScrollBar GetWindowScrollBar(AutomationWinControl baseWindow, bool isVertical)
        {
            ScrollBarDirection barType = isVertical ? ScrollBarDirection.SB_VERT : ScrollBarDirection.SB_HORZ;
            try
            {
                // A window without the bar reports all-zero scroll info, and that all-zero result
                // is taken to mean the bar is absent.
                if (ScrollWrapper.GetScrollInfo(baseWindow.WindowHandle, barType, ScrollInfoMask.SIF_ALL).IsZero())
                {
                    return null;
                }
            }
            catch (AutomationException)
            {
                return null;
            }

            return new AutomationScrollBar(baseWindow, barType);
        }

        /// <summary>
        /// Private constructor – get scrollbars through <see cref="AutomationWinControl.VerticalScrollBar"/> 
		/// or <see cref="AutomationWinControl.HorizontalScrollBar"/> 
		/// properties, rather than constructing them directly.
        /// </summary>
        /// <param name="baseWindow">The base window owning this scrollbar</param>
        /// <param name="barType">The type of scrollbar (horizonal or vertical)</param>
        private AutomationScrollBar(AutomationWinControl baseWindow, ScrollBarDirection barType)
        {
            _window = baseWindow;
            _barType = barType;
        }

        #region IAutomationDescribable Members

        /// <summary>
        /// Describes how to get to the base window of this scrollbar
        /// </summary>
        /// <returns>A description node detailing how to get to the window</returns>
        [ComVisible(false)]
        public override ObjectDescriptionNode DescribeObject()
        {
            if (this.IsVertical)
            {
                return ObjectDescriptionNode.Property(_window, this, "VerticalScrollBar");
            }
            else
            {
                return ObjectDescriptionNode.Property(_window, this, "HorizontalScrollBar");
            }
        }

        /// <summary>
        /// Generates a description node for an action on the control.
        /// </summary>
        /// <param name="anEvent">Event to describe</param>
        /// <returns>A description node of the action</returns>
        [ComVisible(false)]
        public override ObjectDescriptionNode DescribeAction(BaseEvent anEvent)
        {
            MouseButtonEvent mouseEvent = anEvent as MouseButtonEvent;
            if (mouseEvent != null)
            {
                if (this.HitTest(mouseEvent.DownPoint))
                {
                    // A recorded click on the bar is replayed as setting the position it had when
                    // the description was made, not as the raw click.
                    return ObjectDescriptionNode.Method(this, null, "SetPosition", this.Position);
                }
            }
            return base.DescribeAction(anEvent);
        }

        /// <summary>
        /// The suggested name to serve as a suggestion in cases where we have lost variable context.
        /// </summary>
        [ComVisible(false)]
        public override string SuggestedVariableName
        {
            get { return "scrollbar"; }
        }

        #endregion

        /// <summary>
        /// Gets the parent object, as per IAutomationControl
        /// </summary>
        /// <returns>The owner window</returns>
        protected override AutomationControl InternalGetParent()
        {
            return this._window;
        }

        /// <summary>
        /// Gets the scroll info SCROLLINFO struct, given bitmask
        /// </summary>
        /// <returns>Scroll info detailed by SIF parameters requested</returns>
        private SCROLLINFO GetScrollInfo(ScrollInfoMask mask)
        {
            return ScrollWrapper.GetScrollInfo(_window.WindowHandle, _barType, mask);
        }
    }
}
