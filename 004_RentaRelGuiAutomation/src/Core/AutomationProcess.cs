using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

using RentaRel.GuiAutomation.Core;
using RentaRel.GuiAutomation.Description;
using RentaRel.GuiAutomation.Journalling;
using RentaRel.GuiAutomation.ApiWrapper;

namespace RentaRel.GuiAutomation.Core
{
	/// <summary>
	/// The Process class represents a Windows process, which consists of one
	/// or more Windows owned by a common program. 
	/// </summary>
    /// <remarks>
	/// This class should not be instantiated directly, as it is meant to be
	/// created by the <see cref="AutomationSystem"/> class. 
    /// </remarks>
    [ComVisible(true)]
    // DO NOT REMOVE OR CHANGE THIS GUID!
    // This GUID can be considered 'internal', but the registry keys created by REGASM and the binary .tlb that TypeLibConverter generates rely upon
    // this value. Leave it or the production installer might fail for lack of a Guid collision.
    [Guid("A2A5FEAD-4432-47e4-9AF5-AED24846A4C4")]
    public class AutomationProcess : IAutomationDescribable
    {
        /// <summary>
        /// Delegate used by <see cref="PerformProcessWindowSearch(WindowSearchFunction)"/> to
        /// separate the complicated window searching from the retry and wait for idle logic. 
        /// </summary>
        internal delegate AutomationWinControl WindowSearchFunction();
        private Process _proc;

        /// <summary>
        /// This constructor should not be called directly. Wrappers are instantiated
        /// by their AutomationSystem 
        /// </summary>
        /// <param name="aprocess">The process to wrap</param>
        internal AutomationProcess(Process aprocess)
        {
            _proc = aprocess;
        }

        /// <summary>
        /// Creates an AutomationProcess wrapper for the specified process ID.
        /// </summary>
        /// <exception cref="AutomationException">If no process is found, or the process is not on the current desktop.</exception>
        internal AutomationProcess(int processID)
        {
            try
            {
                // GetProcessById reports an unknown or already-exited ID as ArgumentException; it
                // is rethrown as AutomationException so callers only handle the library's own
                // exception type.
                _proc = Process.GetProcessById(processID);
            }
            catch (ArgumentException)
            {
                throw new AutomationException("Process not found for ID " + processID);
            }

            // Only processes on the caller's desktop can be automated, so refusing here stops a
            // wrapper from being built whose windows could never be found.
            if (!WindowsUtils.ProcessIsOnMyDesktop(_proc))
            {
                throw new AutomationException("The process is not on the current desktop, so it cannot be automated.");
            }
        }

        /// <summary>
        /// The ID of the running process
        /// </summary>
        public int ProcessId
        {
            get { return _proc.Id; }
        }

        /// <summary>
        /// The name of the running process
        /// </summary>
        public string Name
        {
            get { return _proc.ProcessName; }
        }

        /// <summary>
        /// Is the process still running?
        /// </summary>
        public bool IsRunning
        {
            get { return !_proc.HasExited; }
        }

        /// <summary>
        /// Gets the native handle of the AutomationProcess.
        /// </summary>
        /// <returns>The handle of the process</returns>
        public IntPtr GetHandle()
        {
            return _proc.Handle;
        }

        /// <summary>
        /// Wrapper exposing whether process is 32 bit.
        /// </summary>
        public bool Is32Bit
        {
            // The bitness query goes by process ID on every read and is not cached in this object.
            get { return WindowsAPI.ProcessIs32Bit(_proc.Id); }
        }

        /// <summary>
        /// Wrapper exposing whether process is 64 bit.
        /// </summary>
        public bool Is64Bit
        {
            // This is simply the negation of Is32Bit, so a process whose bitness can't be
            // determined is still reported as one of the two.
            get { return !WindowsAPI.ProcessIs32Bit(_proc.Id); }
        }

		/// <summary>
		/// Returns all AutomationWindows owned by this process. This might include one or
		/// more hidden or invisible windows.
		/// </summary>
		/// <returns>All windows owned by the process</returns>
		/// <remarks>To get the main window, call MainWindow instead</remarks>
        public AutomationWindowCollection GetWindows()
        {
            return AutomationWindowCollection.WindowsForProcess(this, true);
        }

        /// <summary>
        /// Returns all automation windows owned by this process. This includes any window
        /// that is visible on screen (or in VS's IDE).
        /// </summary>
        /// <returns>All visible windows owned by the process</returns>
        internal AutomationWindowCollection GetAllVisibleWindows()
        {
            return AutomationWindowCollection.WindowsForProcess(this, false);
        }

		/// <summary>
		/// Returns the main window for the process
		/// </summary>
        /// <returns>The main window, or null if it has none</returns>
        public AutomationWindow MainWindow
        {
            get
            {
                AutomationWindowCollection windows = GetWindows();
                // Only the first AutomationDocumentWindow in collection order is taken as the main
                // window; any later ones are ignored.
                foreach (AutomationWindow window in windows)
                {
                    if (window is AutomationDocumentWindow)
                    {
                        return window;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Returns a wrapper for a popup menu, if one is in the process
        /// of being shown.
        /// </summary>
        public AutomationMenu PopupMenu
        {
            // call into our FindChild method with magical values from
            // the documentation for cmenu windows
            get
            {
                // "#32768" is the window class of a popup menu. FindChild throws
                // ControlNotFoundException when no menu is open, so this property throws instead
                // of returning null.
                AutomationWinControl menuWindow = FindChild("#32768", null);
                return menuWindow.PopupMenu;
            }
        }

        /// <summary>
        /// Gets the cardinality of the process.
        /// </summary>
        /// <remarks>
        /// Cardinality is the index of the process, starting from 1 and incrementing.
        /// So, the first iteration of Notepad.exe would be cardinality 1, the second
        /// iteration would be cardinality 2, etc.
        /// </remarks>
        public int Cardinality
        {
            get
            {
                try 
                {
                    int cardinality = 1;
                    // Only processes with the same name are counted, and only those started
                    // earlier that sit on this desktop. For example, with three Notepad instances
                    // started at t1 < t2 < t3, the one started at t3 gets cardinality 3.
                    Process[] matchingProcesses = Process.GetProcessesByName(_proc.ProcessName);
                    DateTime startTime = _proc.StartTime;

                    foreach (Process proc in matchingProcesses) 
                    {
                        // StartTime throws InvalidOperationException for a process that has exited
                        // between enumeration and this read, and Win32Exception for one of another
                        // user. Such a process is skipped rather than counted.
                        try {
                            if (proc.StartTime < startTime && WindowsUtils.ProcessIsOnMyDesktop(proc)) {
                                ++cardinality;
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                        }
                    }

                    return cardinality;
                }
                catch (System.ComponentModel.Win32Exception e) 
                {
                    throw new AutomationException("Could not get process cardinality", e);
                }
            }
        }

        #region IAutomationDescribable Members

        [ComVisible(false)]
        public string SuggestedVariableName
        {
            get { return "process"; }
        }

        [ComVisible(false)]
        public ObjectDescriptionNode DescribeObject()
        {
            // The recorded script rebuilds this object as GetProcess(name, cardinality).
            // Cardinality therefore has to count processes the same way the lookup does, or
            // playback picks a different process.
            return ObjectDescriptionNode.Method(new AutomationSystem(), this, "GetProcess", new object[] { Name, this.Cardinality });
        }

        [ComVisible(false)]
        public ObjectDescriptionNode DescribeAction(BaseEvent anEvent)
        {
            // Events are always described by the controls they hit, so a process never produces an
            // action description.
            throw new NotImplementedException("Process cannot describe events. AutomationSystem object.");
        }

        #endregion

        /// <summary>
        /// Finds a child control using its Window class, and optional caption.
        /// </summary>
        /// <returns>The child window, if there is exactly one match</returns>
        public AutomationWinControl FindChild(string windowClass, string windowCaption)
        {
            return FindChild(windowClass, windowCaption, false);
        }

        /// <summary>
        /// Finds a child control using its Window class, and optional caption.
        /// This method will also search for child windows recursively.
        /// </summary>
        /// <returns>The child window, if there is exactly one match</returns>
        public AutomationWinControl FindChildRecursive(string windowClass, string windowCaption)
        {
            return FindChild(windowClass, windowCaption, true);
        }

        /// <summary>
        /// Variant of FindChild that lets you specify whether a recursive search is desired
        /// </summary>
        [ComVisible(false)]
        public AutomationWinControl FindChild(string windowClass, string windowCaption, bool recursive)
        {
            // Only visible windows are searched, unlike GetWindows, which also returns hidden
            // ones.
            return PerformProcessWindowSearch(() => (GetAllVisibleWindows()).FindWindow(windowClass, windowCaption, recursive));
        }

        /// <summary>
        /// Finds a child control using its Window class, and cardinality.
        /// This method will not search for child windows recursively.
        /// </summary>
        /// <returns>The child window, if there is exactly one match</returns>
        public AutomationWinControl FindChildCardinal(string windowClass, int cardinality)
        {
            return PerformProcessWindowSearch(() => (GetAllVisibleWindows()).FindWindowCardinal(windowClass, cardinality));
        }

        internal AutomationWinControl PerformProcessWindowSearch(WindowSearchFunction aSearchFunc)
        {
            // Search attempts are counted so that the retry loop always ends, even if the process
            // never goes idle.
            int cTries = 0;

            while (true)
            {
                // The first attempt runs at once. Each retry first waits 500 ms and then up to 500
                // ms more for input idle, so a search gives up after roughly 8 s at most.
                if (cTries > 0) {
                    Thread.Sleep(500);
                    WaitForApplicationIdle(500);
                }

                try
                {
                    return aSearchFunc();
                }
                catch (ControlNotFoundException)
                {
                    // Run in a loop until the process finally goes idle 
                    // If not, fail gracefully.
                    ++cTries;
                    // Retrying is pointless once the process has exited or is already idle,
                    // because the window will not appear later. After 9 failed attempts the
                    // original ControlNotFoundException is rethrown.
                    if (!IsRunning || GetProcessIdle() || cTries > 8)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Waits for a window to appear matching the passed-in parameters.
        /// </summary>
        /// <param name="windowClass">The class of the window – ie "DialogBoxClass"</param>
        /// <param name="windowCaption">The caption (title) of the window</param>
        /// <param name="recursive">True to recursively search child windows</param>
        /// <param name="timeout">Time to wait in milliseconds</param>
        /// <returns>The window that appeared</returns>
        public AutomationWinControl WaitForWindow(string windowClass, string windowCaption, bool recursive, int timeout)
        {
            // GetWindows is passed as a delegate so the window list is re-read on every poll,
            // which lets windows created after this call be found.
            return AutomationSystem.Instance.WaitForWindow(windowClass, windowCaption, recursive, timeout, GetWindows);
        }

        /// <summary>
        /// Returns the Control that is currently at a given point on the screen.
        /// </summary>
        /// <param name="x">The x coordinate of the point</param>
        /// <param name="y">The y coordinate of the point</param>
        /// <returns>An AutomationControl object if there is a control at the point; otherwise, null</returns>
        public AutomationControl ControlAtPoint(int x, int y)
        {
            return ControlAtPoint(new AutomationPoint(null, x, y), false);
        }

        /// <summary>
        /// Returns the Control that is currently at a given point on the screen.
        /// </summary>
        /// <param name="point">The point to check for controls</param>
        /// <returns>An AutomationControl if there is a window at the point; otherwise, null</returns>
        [ComVisible(false)]
        public AutomationControl ControlAtPoint(AutomationPoint point, bool recursive)
        {
            // get the deepest control at that point
            AutomationWinControl topmostControl = (AutomationSystem.Instance.GetControlAtPoint(point)) as AutomationWinControl;

            // control deep inside this process?
            if (topmostControl != null && topmostControl.OwnerProcess.Equals(this)) {
                if (recursive == true) {
                    // When recursive is true the search goes down into the hit control's children
                    // to find the deepest control.
                    return topmostControl.ControlAtPoint(point, true);
                }
                
                return topmostControl;
            }

            return null; // no control deep inside our process, and not found otherwise
        }

        /// <summary>
        /// Tests whether an object is equal to this process. Processes that share the process ID,
        /// name, and (if possible) creation date are considered equal.
        /// </summary>
        /// <param name="obj">The system to compare</param>
        /// <returns>True if the objects are the same</returns>
		public override bool Equals(object obj)
		{
            AutomationProcess process = obj as AutomationProcess;

            // check ID
            if (process == null || !this._proc.Id.Equals(process._proc.Id))
            {
                return false;
            }

            // finally, check the hash code
            return (obj as AutomationProcess).GetHashCode() == this.GetHashCode();
		}

        /// <summary>
        /// Gets a hash code for this AutomationProcess, based upon a combination
        /// of the process name, ID, and creation date (if known)
        /// </summary>
        /// <returns>The hash value</returns>
        public override int GetHashCode()
        {
            // scramble bits, build hash
            int timeHash;

            try
            {
                // StartTime can throw for processes the caller may not query. The time part then
                // falls back to 0, so equality rests only on ID and name.
                timeHash = this._proc.StartTime.GetHashCode();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                timeHash = 0; // some systems don't return start time
            }

            // The ID is shifted left by 9 bits before the XOR so that it does not simply cancel
            // against the low bits of the other hashes.
            return _proc.Id.GetHashCode() << 9
                ^ _proc.ProcessName.GetHashCode()
                ^ timeHash;
        }  
     
        /// <summary>
        /// Returns a modal dialog, if one is present
        /// </summary>
        public AutomationModalDialog ModalDialog
        {
            get 
            {
                try
                {
                    // "#32770" is the standard dialog window class. The cast returns null both
                    // when there is no dialog and when the match is not wrapped as an
                    // AutomationModalDialog.
                    return (FindChild("#32770", null) as AutomationModalDialog);
                }
                catch (ControlNotFoundException)
                {
                    return null;
                }
            }
        }

        internal ProcessThread GetWindowThread(AutomationWinControl window)
        {
            // Refresh is needed because Process caches its thread list; without it, threads
            // created since the last read would be missing.
            _proc.Refresh();

            // This is a reference comparison, not Equals, so a different wrapper object for the
            // same process is rejected here.
            if (window.OwnerProcess != this)
            {
                throw new AutomationException(string.Format("Could not get window thread. Window {0} does not belong to process {1}", window, this));
            }

            int win32ThreadID = (int) WindowsAPI.GetWindowThreadId(window.WindowHandle);

            foreach(ProcessThread thread in _proc.Threads)
            {
                if (thread.Id == win32ThreadID)
                    return thread;
            }

            // Null means the thread owning the window was not found in the refreshed thread list,
            // for example because it has already exited.
            return null;
        }

        /// <summary>
        /// Returns the foreground window, if it belongs to this process; otherwise, null
        /// </summary>
        public AutomationWinControl ForegroundWindow
        {
            get
            {
                IntPtr foregroundHwnd = WindowsAPI.GetForegroundWindow();
                
                // belongs to this process?
                if ((uint) _proc.Id == WindowsAPI.GetWindowProcessId(foregroundHwnd))
                {
                    return WrapperFactory.WrapWindow(foregroundHwnd);
                }   

                return null;
            }
        }

        /// <summary>
        /// The process counts as idle only if every thread is terminated or is waiting for one of
        /// the listed reasons. Any running thread, any other wait reason, or a hung message loop
        /// makes it busy.
        /// </summary>
        internal bool GetProcessIdle() {
            if(_proc.HasExited) {
                // An exited process reports false, never idle. Callers such as the search retry
                // check IsRunning separately to stop.
                return false;
            }

            if (!_proc.Responding) {
                return false;
            }

            try 
            {
                foreach(ProcessThread thread in _proc.Threads)
                {
                    System.Diagnostics.ThreadState state = thread.ThreadState;
                    if (state == System.Diagnostics.ThreadState.Wait)
                    {
                        ThreadWaitReason reason = thread.WaitReason;
                        if(reason == ThreadWaitReason.UserRequest ||
                            reason == ThreadWaitReason.Suspended ||
                            reason == ThreadWaitReason.LpcReceive ||
                            reason == ThreadWaitReason.ExecutionDelay)
                        {
                            continue;
                        }
                        return false;
                    }
                    else if (state != System.Diagnostics.ThreadState.Terminated)
                    {
                        return false;
                    }
                }
            }
            catch (InvalidOperationException) {
                // Reading thread state throws InvalidOperationException when a thread exits during
                // enumeration; the process is then treated as not idle so that the caller retries.
                return false;
            }

            return true;
        }

        internal void WaitForApplicationIdle(int timeout)
        {
            // WaitForInputIdle cannot wait on the calling process itself, because its own message
            // loop is blocked. Pumping pending messages with DoEvents is used instead.
            if(_proc.Id == Process.GetCurrentProcess().Id) {
                // this process can't be idle
                Application.DoEvents();
            }
            else {
                if(_proc.HasExited) {
                    return;
                }
                try {
                    // WaitForInputIdle throws InvalidOperationException for processes that have no
                    // message loop, such as console programs. That is ignored, so the call simply
                    // returns without waiting.
                    _proc.WaitForInputIdle(timeout);
                }
                catch (InvalidOperationException) {
                    // Some processes can't enter an idle state (or don't seem to)
                }
            }
        }

        public void Terminate()
        {
            _proc.Kill();
        }
    }
}
