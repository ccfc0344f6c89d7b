// Part of the stand-in host (see Host.cs), not of RentaRel.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace RentaRel.ActionHost
{
    /// <summary>
    /// A host-side object: its members by name, each taking the call's arguments.
    /// </summary>
    public sealed class Members : Dictionary<string, Func<object[], object>>
    {
    }

    /// <summary>
    /// Implements one of the API's host interfaces at run time. Every action assembly embeds its own
    /// copy of those interfaces ([TypeIdentifier]), which no other compiler can see, so the host
    /// takes the interface type from the method it calls and dispatches by member name.
    /// </summary>
    public class ComObject : DispatchProxy
    {
        private Members _members;

        public static object Wrap(object value, Type type)
        {
            if (!(value is Members members) || !type.IsInterface)
                return value;
            ComObject proxy = (ComObject)Create(type, typeof(ComObject));
            proxy._members = members;
            return proxy;
        }

        /// <summary>
        /// Calls a member of one of the action's interfaces, wrapping Members arguments into the
        /// parameter's interface. Ref arguments are written back into args.
        /// </summary>
        public static object Call(object target, string iface, string name, params object[] args)
        {
            MethodInfo method = target.GetType().GetInterface(iface).GetMethod(name);
            ParameterInfo[] parameters = method.GetParameters();
            for (int i = 0; i < args.Length; i++)
                args[i] = Wrap(args[i], parameters[i].ParameterType);
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Throw(e.InnerException);
                throw;
            }
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (!_members.TryGetValue(method.Name, out Func<object[], object> member))
                throw new NotSupportedException("The stand-in host has no " + method.DeclaringType.Name + "." + method.Name);
            return Wrap(member(args), method.ReturnType);
        }
    }
}
