/*
 * COM declarations for the host's command-line builder and the basic custom action interface. They
 * are marked with TypeIdentifier so they are matched to the host's types by GUID rather than by
 * assembly. The marshalling attributes pass strings as BSTRs and interfaces as interface pointers.
 * The DispIds, and for the IUnknown-based ICustomAction the order of the declared methods, fix how
 * calls reach the host, so neither may be changed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RentaRel.CustomActionApi.Interop
{
    // *********************************************************************//
    // Declaration of Enumerations defined in Type Library                    
    // *********************************************************************//
    // Constants for enum ArgQuoteType
    [TypeIdentifier("76A3DA18-2A93-40FE-8A6E-41F7E1665EC9", "RentaRel.CustomActionApi.Interop.ArgQuoteType")]
    [Guid("21275C06-696E-46FC-A83F-2951A2A89648")]
    public enum ArgQuoteType
    {
        /// <summary>
        /// These values are fixed by the type library and differ from Quoting's; CommandLineBuilder
        /// converts between the two by member name.
        /// </summary>
        qtNone = 0,
        qtSingle = 1,
        qtDouble = 2,
        qtAutoSingle = 3,
        qtAutoDouble = 4,
    }

    #region Interfaces

    // *********************************************************************//
    // Interface: ICommandLineBuilder
    // GUID:      {CFE10396-C161-436C-8603-B5890E13515F}
    // *********************************************************************//
    [ComImport]
    [TypeIdentifier]
    [Guid("CFE10396-C161-436C-8603-B5890E13515F")]
    public interface ICommandLineBuilder
    {
        /// <summary>
        /// The getter and setter share DispId 201 and form one property.
        /// </summary>
        string DefNameValueSeparator
        {
            [DispId(201)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(201)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
        string DefArgSeparator
        {
            [DispId(202)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(202)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(203)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string AsString();

        /// <summary>
        /// Returns the host's argument object, which CommandLineBuilder discards.
        /// </summary>
        [DispId(204)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IArgument AddArgument([In, MarshalAs(UnmanagedType.BStr)] string Name, [In, MarshalAs(UnmanagedType.BStr)] string Value, [In] ArgQuoteType ValueQuoted);

        [DispId(208)]
        void Clear();
    }

    // *********************************************************************//
    // Interface: ICustomAction
    // GUID:      {EF147EEB-EB08-43E3-8985-1FF14E06525D}
    // *********************************************************************//
    [ComImport]
    [Guid("EF147EEB-EB08-43E3-8985-1FF14E06525D")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICustomAction
    {
        /// <summary>
        /// For an IUnknown interface the member order is the vtable order: OnValidate, OnExecute,
        /// SupportsAbort, AbortAction.
        /// </summary>
        bool OnValidate([In, MarshalAs(UnmanagedType.Interface)] ICustomActionValidateContext Context);

        bool OnExecute([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context);

        /// <summary>
        /// StandardAction answers true only when an OnTerminate handler is attached.
        /// </summary>
        bool SupportsAbort();

        void AbortAction([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context);
    }

    #endregion



}
