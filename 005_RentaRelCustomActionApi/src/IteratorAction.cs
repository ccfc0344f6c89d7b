/*
 * Base for iterator actions: InitialiseIterator reports how many iterations to run, and the host
 * then asks for each value by index through GetCurrentValue. The host's list only receives one
 * empty placeholder per iteration, so its length sets the count while the values themselves come
 * from the subclass.
 */
using System.Runtime.InteropServices;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.CustomActionApi
{
    [ComVisible(true)]
    public abstract class IteratorAction : BaseAction, ICustomIteratorAction
    {
        #region Members

        /// <summary>
        /// Returned as is to the host; true unless changed.
        /// </summary>
        private bool _variableIsCompulsory = true;

        public bool VariableIsCompulsory
        {
            get { return _variableIsCompulsory; }
            set { _variableIsCompulsory = value; }
        }

        #endregion

        /// <summary>
        /// Return the number of iterations, or -1 to fail initialisation.
        /// </summary>
        public abstract int InitialiseIterator();

        public abstract string GetCurrentValue(int iteration);

        #region ICustomIteratorAction

        bool ICustomIteratorAction.IsVariableCompulsory(ICustomActionExecuteContext Context)
        {
            return _variableIsCompulsory;
        }

        string ICustomIteratorAction.OnGetCurrentValue(ICustomActionExecuteContext Context, IStringsObject IteratorList, int CurrentValue)
        {
            string returnValue = null;
            if (!ExecuteWrapper(Context, () =>
            {
                returnValue = GetCurrentValue(CurrentValue);
                return true;
            }))
                throw new ActionException("Iteration failed.");
            // A null value is passed on as an empty string.
            return returnValue ?? string.Empty;
        }

        bool ICustomIteratorAction.OnInitialiseIterator(ICustomActionExecuteContext Context, IStringsObject IteratorList)
        {
            return ExecuteWrapper(Context, () => InternalInitialiseIterator(IteratorList));
        }

        bool ICustomIteratorAction.OnValidate(ICustomActionValidateContext Context)
        {
            return OnValidate(Context);
        }

        #endregion

        private bool InternalInitialiseIterator(IStringsObject dummyList)
        {
            int count = InitialiseIterator();
            if (count == -1)
                return false;
            // For example, a count of 3 adds three empty strings; a negative count other than -1
            // adds none and still succeeds.
            for (int i = 0; i < count; i++)
                dummyList.Add("");
            return true;
        }
    }
}
