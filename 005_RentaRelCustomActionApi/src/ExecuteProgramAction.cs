/*
 * Base for actions that run an external program under the host's control. Each
 * ICustomExecuteAction member maps to an overridable method, which runs through ExecuteWrapper or
 * with the execute context set. BeforeExecute can change the redirect, capture, window and wait
 * flags, and these are copied back to the host only if it succeeds. Output lines arrive through
 * OnStdOut and OnStdErr and reach OnOutput; with DelayStdErr set, error lines are held in a list
 * and replayed when the result is interpreted. By default InterpretResult treats only an exit code
 * of zero as success.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.CustomActionApi
{
    [ComVisible(true)]
    public abstract class ExecuteProgramAction : BaseAction, ICustomExecuteAction
    {
        #region Members

        private bool _redirectStdOut = true;
        private bool _redirectStdErr = true;
        private bool _liveCapture = true;
        private bool _hideWindow = true;
        private bool _waitForCompletion = true;
        private bool _delayStdErr;
        /// <summary>
        /// Holds stderr lines while DelayStdErr is true. Only the base InterpretResult empties it,
        /// so an override that skips the base leaves these lines unreplayed.
        /// </summary>
        private readonly List<string> _stdErr = new List<string>();

        protected bool RedirectStdOut
        {
            get { return _redirectStdOut; }
            set { _redirectStdOut = value; }
        }

        protected bool RedirectStdErr
        {
            get { return _redirectStdErr; }
            set { _redirectStdErr = value; }
        }

        protected bool LiveCapture
        {
            get { return _liveCapture; }
            set { _liveCapture = value; }
        }

        protected bool HideWindow
        {
            get { return _hideWindow; }
            set { _hideWindow = value; }
        }

        protected bool WaitForCompletion
        {
            get { return _waitForCompletion; }
            set { _waitForCompletion = value; }
        }

        protected bool DelayStdErr
        {
            get { return _delayStdErr; }
            set { _delayStdErr = value; }
        }

        #endregion

        /// <summary>
        /// Called through ExecuteWrapper; if it throws, the host gets null instead of a path.
        /// </summary>
        public abstract string GetExecutablePath();

        /// <summary>
        /// Set the redirect, LiveCapture, HideWindow and WaitForCompletion properties here; they
        /// are read after this returns true.
        /// </summary>
        public virtual bool BeforeExecute()
        {
            return true;
        }

        /// <summary>
        /// Arguments added to the builder go straight to the host's builder; returning false fails
        /// the step.
        /// </summary>
        public virtual bool GetCommandLine(CommandLineBuilder commandLine)
        {
            return true;
        }

        /// <summary>
        /// Runs with the execute context set but outside ExecuteWrapper, so an exception thrown
        /// here reaches the host instead of being logged.
        /// </summary>
        public virtual string GetStartDir()
        {
            return string.Empty;
        }

        /// <summary>
        /// First replays buffered stderr in arrival order while the context is still set, then
        /// treats only 0 as success; for example, exit code 1 returns false.
        /// </summary>
        public virtual bool InterpretResult(int resultCode)
        {
            if (DelayStdErr)
            {
                foreach (string line in _stdErr)
                    OnOutput(line, OutputType.StandardErr);
                _stdErr.Clear();
            }
            return resultCode == 0;
        }

        /// <summary>
        /// By default both streams are logged as Information; override this to parse or classify
        /// the output.
        /// </summary>
        public virtual void OnOutput(string output, OutputType type)
        {
            SendMessage(output, MessageType.Information);
        }

        #region ICustomExecuteAction

        bool ICustomExecuteAction.BeforeExecute(ICustomActionExecuteContext Context, ICommandLineBuilder CommandLine, ref bool RedirectStdOut, ref bool RedirectStdErr, ref bool LiveCapture, ref bool HideWindow, ref bool WaitForCompletion)
        {
            // The flags go back through the ref parameters only on success; on failure the host's
            // values are left unchanged.
            if (ExecuteWrapper(Context, new ExecuteDelegate(BeforeExecute)))
            {
                RedirectStdErr = this.RedirectStdErr;
                RedirectStdOut = this.RedirectStdOut;
                LiveCapture = this.LiveCapture;
                HideWindow = this.HideWindow;
                WaitForCompletion = this.WaitForCompletion;
                return true;
            }
            return false;
        }

        bool ICustomExecuteAction.GetCommandLine(ICustomActionExecuteContext Context, ICommandLineBuilder CommandLine)
        {
            // A new wrapper is made around the host's builder on each call.
            CommandLineBuilder wrapperLine = new CommandLineBuilder(CommandLine);
            return ExecuteWrapper(Context, () => GetCommandLine(wrapperLine));
        }

        string ICustomExecuteAction.GetExecutablePath(ICustomActionExecuteContext Context)
        {
            string execPath = null;
            // The path is captured in the lambda because ExecuteDelegate returns only a bool; a
            // failure returns null.
            if (!ExecuteWrapper(Context, () =>
            {
                execPath = GetExecutablePath();
                return true;
            }))
                return null;
            return execPath;
        }

        string ICustomExecuteAction.GetStartDir(ICustomActionExecuteContext Context)
        {
            SetContext(Context);
            try
            {
                return GetStartDir();
            }
            finally
            {
                SetContext(null);
            }
        }

        /// <summary>
        /// The host's failure and success notifications get fixed answers: false here and true in
        /// OnSuccess.
        /// </summary>
        bool ICustomExecuteAction.OnFailure(ICustomActionExecuteContext Context, int iRes)
        {
            return false;
        }

        bool ICustomExecuteAction.OnInterpretResult(ICustomActionExecuteContext Context, int iRes)
        {
            // InterpretResult runs inside ExecuteWrapper, so the delayed stderr replay can log.
            return ExecuteWrapper(Context, () => InterpretResult(iRes));
        }

        void ICustomExecuteAction.OnStdErr(ICustomActionExecuteContext Context, string Data)
        {
            InternalOnOutput(Context, Data, OutputType.StandardErr);
        }

        void ICustomExecuteAction.OnStdOut(ICustomActionExecuteContext Context, string Data)
        {
            InternalOnOutput(Context, Data, OutputType.StandardOut);
        }

        bool ICustomExecuteAction.OnSuccess(ICustomActionExecuteContext Context, int iRes)
        {
            return true;
        }

        bool ICustomExecuteAction.OnValidate(ICustomActionValidateContext Context)
        {
            return OnValidate(Context);
        }

        #endregion

        /// <summary>
        /// Shared by both output callbacks. No exception escapes to the host: each is logged as an
        /// error, and the context is cleared afterwards.
        /// </summary>
        private void InternalOnOutput(ICustomActionExecuteContext Context, string Data, OutputType type)
        {
            SetContext(Context);
            try
            {
                try
                {
                    switch (type)
                    {
                        case OutputType.StandardOut:
                            OnOutput(Data, type);
                            break;
                        case OutputType.StandardErr:
                            // Buffered lines are replayed later by the base InterpretResult.
                            if (DelayStdErr)
                                _stdErr.Add(Data);
                            else
                                OnOutput(Data, type);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("type");
                    }
                }
                catch (ActionException ex)
                {
                    SendMessage("Error parsing output : " + ex.Message, MessageType.Error);
                }
                catch (Exception ex)
                {
                    // Logs two messages, a fixed heading and then the full exception text.
                    SendMessage("Unexpected exception parsing output:", MessageType.Error);
                    SendMessage(ex.ToString(), MessageType.Error);
                }
            }
            finally
            {
                SetContext(null);
            }
        }
    }
}
