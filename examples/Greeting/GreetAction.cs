using RentaRel.CustomActionApi;

namespace Examples
{
    /// <summary>
    /// The README's example of an action written on the Custom Action API: it greets the name in its
    /// Name property, after expanding variables in it, and keeps the greeting in a variable.
    /// </summary>
    public class GreetAction : StandardAction
    {
        public override void Validate()
        {
            ValidateNonEmptyProperty("Name");
        }

        public override bool Execute()
        {
            string greeting = "Hello, " + ExpandProperty("Name", true) + "!";
            SendMessage(greeting, MessageType.Success);
            Context.SetVariable("Greeting", greeting);
            return true;
        }
    }
}
