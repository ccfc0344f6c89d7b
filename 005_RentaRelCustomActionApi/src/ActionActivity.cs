/*
 * Message object passed between mailbox actions, carrying a name and a parameter string.
 */
using System.Runtime.InteropServices;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.CustomActionApi
{
    [ComVisible(true)]
    public class ActionActivity : ICustomActionMessage
    {
        public string Params { get; set; }

        public string Name { get; set; }
    }
}
