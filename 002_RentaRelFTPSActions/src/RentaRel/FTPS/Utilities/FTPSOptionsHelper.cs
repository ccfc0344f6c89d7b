/*
 * Reads the global FTPS settings from the host's options object and checks that the required ones
 * are filled in. Each getter looks the options object up again on every call, and Options throws
 * an ActionException when it is missing. The validators never throw; they report an options
 * validation error instead.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FTPS.Utilities
{
    /// <summary>
    /// The global FTPS server and proxy settings, which the host keeps in its options object "Global"
    /// of the category "FTPS".
    /// </summary>
    internal static class FTPSOptionsHelper
    {
        private const string Category = "FTPS";
        private const string Name = "Global";

        public static string GetStringProperty(ICustomActionExecuteContext Context, string PropertyName)
        {
            // A null from the store becomes an empty string, so callers never have to check for
            // null.
            return Options(Context.GetOptionsObject(Category, Name)).PropertyAsString[PropertyName] ?? String.Empty;
        }

        public static string GetStringPropertyExpanded(ICustomActionExecuteContext Context, string PropertyName)
        {
            // The stored text is expanded only after the null has been turned into an empty
            // string.
            return Context.ExpandExpression(GetStringProperty(Context, PropertyName), true);
        }

        public static int GetIntegerProperty(ICustomActionExecuteContext Context, string PropertyName)
        {
            return Options(Context.GetOptionsObject(Category, Name)).PropertyAsInteger[PropertyName];
        }

        public static bool GetBooleanProperty(ICustomActionExecuteContext Context, string PropertyName)
        {
            // The value is read as a variant and converted, so a stored Boolean or a convertible
            // value such as "True" both work. A null variant gives false.
            return Convert.ToBoolean(Options(Context.GetOptionsObject(Category, Name)).PropertyAsVariant[PropertyName]);
        }

        /// <summary>
        /// Each global server setting a connection needs must be filled in.
        /// </summary>
        public static void ValidateServerSettings(ICustomActionValidateContext Context)
        {
            // Each check reports on its own and does not stop the others, so one call can raise up
            // to three errors.
            Validate(Context, "GlobalServer", "No global FTPS server specified");
            Validate(Context, "GlobalUsername", "No global username specified");
            Validate(Context, "GlobalToken", "No global password specified");
        }

        /// <summary>
        /// The global proxy's password is the global "GlobalToken", as FTPSConnectAction reads it.
        /// </summary>
        public static void ValidateProxySettings(ICustomActionValidateContext Context)
        {
            Validate(Context, "GlobalProxyHost", "No global proxy host specified");
            Validate(Context, "GlobalProxyUsername", "No global proxy username specified");
            Validate(Context, "GlobalToken", "No global proxy password specified");
        }

        private static void Validate(ICustomActionValidateContext Context, string PropertyName, string Message)
        {
            IOptionsObject options = Context.GetOptionsObject(Category, Name);
            // A missing options object and an empty property are reported alike, with the
            // setting's own message.
            if (options == null || String.IsNullOrEmpty(options.Properties.PropertyAsString[PropertyName]))
                Context.SendOptionsValidationError(Message);
        }

        private static IPropertyStore Options(IOptionsObject Options)
        {
            if (Options == null)
                throw new ActionException(String.Format("Options object not found. Category \"{0}\", Name \"{1}\"", Category, Name));
            return Options.Properties;
        }
    }
}
