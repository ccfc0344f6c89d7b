using System;
using System.Runtime.InteropServices;
using RentaRel.GuiAutomation.ApiWrapper;
using RentaRel.GuiAutomation.Description;
using RentaRel.GuiAutomation.Journalling;

namespace RentaRel.GuiAutomation.Core
{
    /// <summary>
    /// This class encapsulates the windows scrollbar.
    /// </summary>
    [Guid("1A500C2B-02AD-4bfe-8B0B-BDD1911BA494")]
    [ComVisible(true)]
    public class AutomationScrollControl : AutomationWinControl, IAutomationScrollBar, IAutomationDescribable
    {
        /// <summary>
        /// The current scroll position
        /// </summary>
        public Int32 Position
        {
            get
            {
                ValidateObjectExistence();
                var info = GetScrollInfo(ScrollWrapper.ScrollInfoMask.SIF_POS);
                return info.nPos;
            }
            set
            {
                SetPosition(value);
            }
        }
        private void SetPosition(Int32 value)
        {
            // Focus is taken before the position is sent, and WaitForIdle gives the target up to
            // 1000 ms to process the change before the next call reads the state.
            PerformSetFocus();
            ScrollWrapper.SetScrollBarPosition(WindowHandle
                , ScrollWrapper.ScrollBarDirection.SB_CTL
                , IsVertical
                , value);
            WaitForIdle(1000);
        }
        /// <summary>
        /// The current maximum possible position
        /// </summary>
        public Int32 Maximum
        {
            get
            {
                ValidateObjectExistence();
                var info = GetScrollInfo(ScrollWrapper.ScrollInfoMask.SIF_RANGE | ScrollWrapper.ScrollInfoMask.SIF_PAGE);
                // nPage is subtracted because a scroll bar with a page size can only reach nMax -
                // nPage. Example: range 0..100 with page 10 gives 90.
                return (Int32)(info.nMax - info.nPage);
            }
        }
        /// <summary>
        /// The current minimum possible position
        /// </summary>
        public Int32 Minimum
        {
            get
            {
                ValidateObjectExistence();
                var scrollInfo = GetScrollInfo(ScrollWrapper.ScrollInfoMask.SIF_RANGE);
                return scrollInfo.nMin;
            }
        }
        /// <summary>
        /// The current percentage position relative to Maximum and Minimum
        /// </summary>
        public Int32 Percentage
        {
            get
            {
                ValidateObjectExistence();
                var info = GetScrollInfo(ScrollWrapper.ScrollInfoMask.SIF_RANGE | ScrollWrapper.ScrollInfoMask.SIF_PAGE | ScrollWrapper.ScrollInfoMask.SIF_POS);
                // The value is scaled over the reachable span nMin..(nMax - nPage), so the
                // reachable end reads as 100. Example: min 0, max 100, page 10, pos 45 gives 50.
                // When the page covers the range, the span is zero or less and nothing scrolls, so
                // this reads 0.
                if (info.nMax - info.nPage - info.nMin <= 0)
                    return 0;
                return (Int32)Math.Round((Double)(100 * (info.nPos - info.nMin)) / (Double)(info.nMax - info.nPage - info.nMin));
            }
            set
            {
                ValidateObjectExistence();
                var info = GetScrollInfo(ScrollWrapper.ScrollInfoMask.SIF_RANGE | ScrollWrapper.ScrollInfoMask.SIF_PAGE);

                // Out-of-range percentages are clamped to 0..100 rather than rejected.
                if (value < 0)
                    value = 0;
                if (value > 100)
                    value = 100;

                // This is the inverse of the getter. Example: 50% of span 0..90 gives 45, and nMin
                // is added back so that ranges with a nonzero start are offset correctly.
                Int32 newPos = (Int32)Math.Round((value / 100.0) * (info.nMax - info.nPage - info.nMin)) + info.nMin;
                SetPosition(newPos);
            }
        }
        /// <summary>
        /// Whether the scroll-bar is vertical (true only if taller than it is wide)
        /// </summary>
        public Boolean IsVertical
        {
            get
            {
                // Orientation is inferred from the shape only. A square bar counts as horizontal.
                AutomationRect rect = Bounds;
                return rect.Height > rect.Width;
            }
        }
        /// <summary>
        /// Whether the scroll-bar is horizontal (false only if taller than it is wide)
        /// </summary>
        public Boolean IsHorizontal
        {
            get
            {
                return !IsVertical;
            }
        }

        // internally used to create scroll-control instances
        // do not create directly! Use the WrapperFactory to obtain automation objects
        internal AutomationScrollControl(IntPtr hWnd)
            : base(hWnd)
        {
        }

        // checks whether the window handle can be represented by this type
        // by determining whether there are any scroll bars for the handle
        // only to be used internally (see WrapperFactory)
        internal static Boolean CanWrapWindowHandle(IntPtr hWnd)
        {
            try
            {
                // SB_CTL queries the handle as a scroll bar control itself, not the built-in bars
                // of a window. An all-zero SCROLLINFO is taken to mean there is no scroll bar.
                ScrollWrapper.SCROLLINFO info = ScrollWrapper.GetScrollInfo(hWnd, ScrollWrapper.ScrollBarDirection.SB_CTL, ScrollWrapper.ScrollInfoMask.SIF_ALL);
                return !info.IsZero();
            }
            catch (AutomationException )
            {
                // possibly invalid window
                // or may not have rights to access other process (in case of windows#32770 windows)
                return false;
            }
        }

        #region IAutomationDescribable Implementation

        /// <summary>
        /// The suggested variable name to use when recording variables for this control (in VBScript).
        /// </summary>
        [ComVisible(false)]
        public override string SuggestedVariableName
        {
            get
            {
                return "scrollbar";
            }
        }

        [ComVisible(false)]
        public override ObjectDescriptionNode DescribeAction(BaseEvent anEvent)
        {
            MouseButtonEvent mouseEvent = anEvent as MouseButtonEvent;
            if (mouseEvent != null)
            {
                if (HitTest(mouseEvent.DownPoint))
                {
                    // A mouse press on the bar is recorded as one SetPosition call with the
                    // position read when the action is described, not the individual clicks.
                    return ObjectDescriptionNode.Method(this, null, "SetPosition", Position);
                }
            }

            return base.DescribeAction(anEvent);
        }

        #endregion

        #region Helper Functions
        private ScrollWrapper.SCROLLINFO GetScrollInfo(ScrollWrapper.ScrollInfoMask mask)
        {
            return ScrollWrapper.GetScrollInfo(WindowHandle, ScrollWrapper.ScrollBarDirection.SB_CTL, mask);
        }
        /// <summary>
        /// Only SIF_POS is written back, so range and page stay untouched. The final true asks for
        /// a redraw.
        /// </summary>
        private void SetScrollInfo(Int32 newPos)
        {
            ScrollWrapper.SCROLLINFO info = GetScrollInfo(ScrollWrapper.ScrollInfoMask.SIF_POS);
            info.nPos = newPos;
            info.fMask = ScrollWrapper.ScrollInfoMask.SIF_POS;
            ScrollWrapper.SetScrollInfo(WindowHandle
                , ScrollWrapper.ScrollBarDirection.SB_CTL
                , info
                , true);
        }
        #endregion
    }
}
