/*
 * Base for plain actions: the host's execute call runs Execute through ExecuteWrapper, and
 * validate and design-time calls are forwarded to BaseAction.
 */
using System;
using System.Runtime.InteropServices;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.CustomActionApi
{
    [ComVisible(true)]
    public abstract class StandardAction : BaseAction, ICustomAction, ICustomActionDesignTime
    {
        /// <summary>
        /// Attaching a handler is what makes SupportsAbort return true.
        /// </summary>
        public event EventHandler OnTerminate;

        public abstract bool Execute();

        bool ICustomAction.OnExecute(ICustomActionExecuteContext Context)
        {
            return ExecuteWrapper(Context, new ExecuteDelegate(Execute));
        }

        void ICustomAction.AbortAction(ICustomActionExecuteContext Context)
        {
            // The context is set so handlers can log. A MissingContextException from a handler is
            // ignored, while any other exception reaches the host.
            SetContext(Context);
            try
            {
                if (OnTerminate != null)
                    OnTerminate(this, new EventArgs());
            }
            catch (MissingContextException)
            {
            }
        }

        bool ICustomAction.SupportsAbort()
        {
            return OnTerminate != null;
        }

        bool ICustomAction.OnValidate(ICustomActionValidateContext Context)
        {
            return OnValidate(Context);
        }

        void ICustomActionDesignTime.OnLoaded(ICustomActionDesignTimeContext Context)
        {
            OnLoaded(Context);
        }

        void ICustomActionDesignTime.OnPropertiesChanged(ICustomActionDesignTimeContext Context)
        {
            OnPropertiesChanged(Context);
        }
    }
}
