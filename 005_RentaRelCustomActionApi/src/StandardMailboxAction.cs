/*
 * Adds the host's mailbox interface to a standard action and forwards each call to BaseAction:
 * registering stores the mailbox, Send pushes a message to it, and Receive runs MailReceived with
 * the mailbox context set.
 */
using System.Runtime.InteropServices;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.CustomActionApi
{
    [ComVisible(true)]
    public abstract class StandardMailboxAction : StandardAction, ICustomActionMailbox
    {
        public void RegisterMailbox(ICustomActionMailbox mailbox)
        {
            OnRegisterMailbox(mailbox);
        }

        public void UnregisterMailbox(ICustomActionMailbox mailbox)
        {
            OnUnregisterMailbox(mailbox);
        }

        public void Receive(ICustomActionMessage message, ICustomActionMailboxContext context)
        {
            OnReceiveMail(message, context);
        }

        public void Send(ICustomActionMessage message, ICustomActionMailboxContext context)
        {
            OnSendMail(message, context);
        }
    }
}
