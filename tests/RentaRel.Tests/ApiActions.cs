using System.Threading;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.Tests
{
    /// <summary>
    /// Sets the variable named by Target to the expanded Source.
    /// </summary>
    public class CopyAction : StandardAction
    {
        public override void Validate()
        {
            ValidateNonEmptyProperty("Source");
        }

        public override bool Execute()
        {
            Context.SetVariable(GetString("Target"), ExpandProperty("Source", true));
            return true;
        }
    }

    /// <summary>
    /// Reports what the host holds: an options value, file sets and property sets.
    /// </summary>
    public class HostDataAction : StandardAction
    {
        public override void Validate()
        {
        }

        public override bool Execute()
        {
            Context.SetVariable("Configuration", GetOptionString("Build", "Defaults", "Configuration"));
            Context.SetVariable("FileSets", GetFileSets().Length + (GetFileSet("Sources") != null ? " Sources" : "") + (GetFileSet("Nope") == null ? " no Nope" : ""));
            Context.SetVariable("PropertySets", GetPropertySets().Length + " " + GetPropertySets("Release").Length + (GetPropertySet("Win") != null ? " Win" : ""));
            return true;
        }
    }

    /// <summary>
    /// Gives the values of its comma-separated Values property, one per iteration.
    /// </summary>
    public class ListIterator : IteratorAction
    {
        private string[] _values;

        public override void Validate()
        {
        }

        public override int InitialiseIterator()
        {
            _values = GetString("Values").Split(',');
            return _values.Length;
        }

        public override string GetCurrentValue(int iteration)
        {
            return _values[iteration];
        }
    }

    public class SenderAction : StandardMailboxAction
    {
        public override void Validate()
        {
        }

        public override bool Execute()
        {
            SendMail("greeting", ExpandProperty("Text"));
            return true;
        }
    }

    /// <summary>
    /// Keeps the mail it receives, with its own Prefix property read in the mailbox context, and
    /// hands it to a variable when it runs.
    /// </summary>
    public class ReceiverAction : StandardMailboxAction
    {
        private string _received = "";

        public override void Validate()
        {
        }

        public override void MailReceived(ICustomActionMessage message)
        {
            _received += GetString("Prefix") + message.Name + ":" + message.Params;
        }

        public override bool Execute()
        {
            Context.SetVariable("Received", _received);
            return true;
        }
    }

    /// <summary>
    /// Runs until the host stops it.
    /// </summary>
    public class WaitAction : StandardAction
    {
        private readonly ManualResetEventSlim _terminated = new ManualResetEventSlim();

        public WaitAction()
        {
            OnTerminate += (sender, e) => _terminated.Set();
        }

        public override void Validate()
        {
        }

        public override bool Execute()
        {
            SendMessage("Waiting for a stop");
            _terminated.Wait(30000);
            return !Context.IsStopSignalled;
        }
    }

    /// <summary>
    /// Runs sh with the Script property, holding stderr back when DelayStdErr is set; the other
    /// arguments show each quoting.
    /// </summary>
    public class ShellAction : ExecuteProgramAction
    {
        public override void Validate()
        {
        }

        public override string GetExecutablePath()
        {
            return "/bin/sh";
        }

        public override bool BeforeExecute()
        {
            DelayStdErr = (bool)GetProperty("DelayStdErr");
            return true;
        }

        public override bool GetCommandLine(CommandLineBuilder commandLine)
        {
            commandLine.AddArgument("-c");
            commandLine.AddArgument(GetString("Script"), Quoting.Double);
            commandLine.AddArgument("single quoted", Quoting.Single);
            commandLine.AddArgument("auto single", Quoting.AutoSingle);
            commandLine.AddArgument("none", Quoting.AutoDouble);
            commandLine.AddArgument("plain text", Quoting.None);
            commandLine.AddArgument("--name", "a b");
            return true;
        }
    }

    /// <summary>
    /// Sends one message of each type, and sets a property of each value type.
    /// </summary>
    public class MessagesAction : StandardAction
    {
        public override void Validate()
        {
        }

        public override bool Execute()
        {
            SendMessage("an error", MessageType.mtError);
            SendMessage("a warning", MessageType.Warning);
            SendMessage("some information", MessageType.Info);
            SendMessage("a success", MessageType.Complete);
            SendMessage("a detail", MessageType.mtDetail);
            SetProperty("Value", 5);
            SetProperty("Value", 2.5);
            SetProperty("Value", true);
            SetProperty("Value", "text");
            SetProperty("Value", 7L);
            return true;
        }
    }

    /// <summary>
    /// Reports the errors in its Errors property; "throw" throws instead.
    /// </summary>
    public class InvalidAction : StandardAction
    {
        public override void Validate()
        {
            foreach (string error in GetString("Errors").Split(','))
            {
                if (error == "throw")
                    throw new ActionException("Broken settings");
                SendValidationError(error, "Bad " + error);
            }
        }

        public override bool Execute()
        {
            return true;
        }
    }
}
