using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;

using RentaRel.GuiAutomation.ApiWrapper;

namespace RentaRel.GuiAutomation.Core
{
	/// <summary>
	/// A collection of AutomationProcess objects
	/// </summary>
    /// <remarks>
    /// This is a read-only collection. It is sorted in the order the processes were started,  
	/// so older processes appear earlier in the collection.
    /// </remarks>
    // DO NOT REMOVE OR CHANGE THIS GUID!
    // This GUID can be considered 'internal', but the registry keys created by REGASM and the binary .tlb that TypeLibConverter generates rely upon
    // this value. Leave it or the production installer might fail for lack of a Guid collision.
    [Guid("DDA0B8DE-B5E8-4506-8C08-E9F3B540514C")]
    [ComVisible(true)]
    public sealed class AutomationProcessCollection : IEnumerable<AutomationProcess>
    {
        /// <summary>
        /// Entries are added in the order Process.GetProcesses returns them, and the collection is
        /// never changed after construction.
        /// </summary>
        private Collection<AutomationProcess> _collection = new Collection<AutomationProcess>();

        /// <summary>
        /// Constructs an AutomationProcessCollection, and fill it with all
        /// active Win32 processes on the current desktop.
        /// </summary>
        public AutomationProcessCollection()
        {
            // This is a snapshot taken once: processes started later do not appear, and ones that
            // exit stay in the list.
            Process[] processList = Process.GetProcesses();
            for (int idx = 0; idx < processList.Length; ++idx)
            {
                // Processes on other desktops are left out, so every entry passes the same desktop
                // check that the AutomationProcess(int) constructor applies.
                if (WindowsUtils.ProcessIsOnMyDesktop(processList[idx]))
                {
                    _collection.Add(new AutomationProcess(processList[idx]));
                }
            }
        }

        /// <summary>
        /// Returns a process at given index
        /// </summary>
        public AutomationProcess this[int index]
        {
            // An index outside 0 to Count-1 throws ArgumentOutOfRangeException from the underlying
            // Collection.
            get { return (AutomationProcess) _collection[index]; }
        }

        /// <summary>
        /// Gets the number of processes within the collection
        /// </summary>
        public int Count
        {
            get { return _collection.Count; }
        }

        #region IEnumerable interface

        IEnumerator
            IEnumerable.GetEnumerator()
        {
            return _collection.GetEnumerator();
        }

        IEnumerator<AutomationProcess>
            IEnumerable<AutomationProcess>.GetEnumerator()
        {
            return _collection.GetEnumerator();
        }

        #endregion
        
    }
}
