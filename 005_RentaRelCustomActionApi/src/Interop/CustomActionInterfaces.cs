/*
 * Declares the COM interfaces and one enum that custom actions use. Managed code can call objects
 * the host provides and implement callbacks the host invokes. Every type carries TypeIdentifier,
 * so the runtime treats it as equivalent to a type with the same GUID and name in another
 * assembly, and each declaration must match its COM definition exactly. Interfaces without an
 * InterfaceType attribute default to dual, so they can be reached by vtable or by the listed
 * DispIds. Strings cross as BSTRs and interface arguments as COM interface pointers.
 */
namespace RentaRel.CustomActionApi.Interop
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [TypeIdentifier]
    [Guid("204E4C5A-C6D3-4769-BE15-4E90379AB889")]
    public interface ICustomActionDesignTime
    {
        /// <summary>
        /// Member order is the vtable layout, both here and in every interface below. Inserting or
        /// reordering members makes calls land on the wrong slot.
        /// </summary>
        void OnLoaded([In, MarshalAs(UnmanagedType.Interface)] ICustomActionDesignTimeContext Context);
        void OnPropertiesChanged([In, MarshalAs(UnmanagedType.Interface)] ICustomActionDesignTimeContext Context);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("13A9654A-DEB4-4568-A8E6-D781FD4F7ECE")]
    public interface ICustomActionMailbox
    {
        /// <summary>
        /// These DispIds are 201, 202 and 204 in decimal. Late-bound callers find the members by
        /// these numbers, so the numbers must stay as they are.
        /// </summary>
        [DispId(0xc9)]
        void RegisterMailbox([In, MarshalAs(UnmanagedType.Interface)] ICustomActionMailbox runner);
        [DispId(0xca)]
        void UnregisterMailbox([In, MarshalAs(UnmanagedType.Interface)] ICustomActionMailbox runner);
        [DispId(0xcc)]
        void Receive([In, MarshalAs(UnmanagedType.Interface)] ICustomActionMessage message, [In, MarshalAs(UnmanagedType.Interface)] ICustomActionMailboxContext Context);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("ACAE455D-07E0-49DF-A40C-DDFB54F36366")]
    public interface ICustomActionMessage
    {
        /// <summary>
        /// The getter and setter share DispId 201 because a COM property get and put use one
        /// dispatch id with different invoke flags.
        /// </summary>
        string Name { [DispId(0xc9)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0xc9)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        string Params { [DispId(0xca)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0xca)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// This interface is declared IUnknown-only, so it has no IDispatch path and callers reach its
    /// members only by vtable position.
    /// </summary>
    [ComImport]
    [Guid("2EFED35B-92A4-4AA8-92B1-E98399DD4A4B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface ICustomExecuteAction
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetExecutablePath([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context);
        /// <summary>
        /// ComImport methods default to PreserveSig false. A failing HRESULT therefore surfaces as
        /// a COMException, and the bool is the method's retval out value, marshalled as
        /// VARIANT_BOOL by default.
        /// </summary>
        bool GetCommandLine([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context, [In, MarshalAs(UnmanagedType.Interface)] ICommandLineBuilder CommandLine);
        /// <summary>
        /// The five flags pass in both directions. The caller supplies starting values, and any
        /// changes the implementation makes are copied back, which is how this call reports its
        /// choices.
        /// </summary>
        bool BeforeExecute([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context, [In, MarshalAs(UnmanagedType.Interface)] ICommandLineBuilder CommandLine, [In, Out] ref bool RedirectStdOut, [In, Out] ref bool RedirectStdErr, [In, Out] ref bool LiveCapture, [In, Out] ref bool HideWindow, [In, Out] ref bool WaitForCompletion);
        bool OnValidate([In, MarshalAs(UnmanagedType.Interface)] ICustomActionValidateContext Context);
        bool OnInterpretResult([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context, [In] int iRes);
        bool OnSuccess([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context, [In] int iRes);
        bool OnFailure([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context, [In] int iRes);
        void OnStdOut([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context, [In, MarshalAs(UnmanagedType.BStr)] string Data);
        void OnStdErr([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context, [In, MarshalAs(UnmanagedType.BStr)] string Data);
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetStartDir([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context);
    }

    [ComImport]
    [Guid("C1908797-E1EF-4E43-B032-B849C5566B6C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface ICustomIteratorAction
    {
        /// <summary>
        /// This interface is also IUnknown-only, so only the vtable order of these four methods
        /// binds it to its COM definition.
        /// </summary>
        bool OnValidate([In, MarshalAs(UnmanagedType.Interface)] ICustomActionValidateContext Context);
        bool OnInitialiseIterator([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context, [In, MarshalAs(UnmanagedType.Interface)] IStringsObject IteratorList);
        [return: MarshalAs(UnmanagedType.BStr)]
        string OnGetCurrentValue([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context, [In, MarshalAs(UnmanagedType.Interface)] IStringsObject IteratorList, [In] int CurrentValue);
        bool IsVariableCompulsory([In, MarshalAs(UnmanagedType.Interface)] ICustomActionExecuteContext Context);
    }

    [ComImport]
    [Guid("961B5190-8197-4926-8B25-474BDC2BA616")]
    [TypeIdentifier]
    public interface IFileSetList
    {
        /// <summary>
        /// Count uses DispId 201 and FileSets uses 203, the same pair IPropertySetList uses below,
        /// so each list pairs a count with an indexed getter.
        /// </summary>
        int Count { [DispId(0xc9)] get; }

        [DispId(0xcb)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IFileSet FileSets([In] int Index);
    }

    [ComImport]
    [Guid("87C3892A-2F97-4ABC-B974-79155E313BB3")]
    [TypeIdentifier]
    public interface IFileSetService
    {
        [DispId(0xc9)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IFileSetList GetFileSetList();
        [DispId(0xca)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IFileSet GetFileSetByName([In, MarshalAs(UnmanagedType.BStr)] string AName);
    }

    [ComImport]
    [Guid("17BE65B5-E54C-44B2-8146-9C4B739149E7")]
    [TypeIdentifier]
    public interface IOptionsObject
    {
        IPropertyStore Properties { [DispId(0xc9)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport]
    [Guid("A8C6129E-923C-4B8D-B9D2-4901C2C86FD4")]
    [TypeIdentifier]
    public interface IProperty
    {
        string Alias { [DispId(210)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(210)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport]
    [Guid("F22F6469-E48E-4FBD-9651-394799A72EC4")]
    [TypeIdentifier]
    public interface IPropertySetList
    {
        int Count { [DispId(0xc9)] get; }

        /// <summary>
        /// IndexerName gives the indexer the metadata name PropertySets, so COM sees a PropertySets
        /// accessor while C# code reads list[i].
        /// </summary>
        [IndexerName("PropertySets")]
        IPropertySet this[[In] int Index] { [DispId(0xcb)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport]
    [Guid("E51CEAE0-5E6A-4E16-A009-EDA22493A232")]
    [TypeIdentifier]
    public interface IPropertySetService
    {
        /// <summary>
        /// These two members use DispIds 101 and 102, unlike the 201-based ids in the other
        /// interfaces.
        /// </summary>
        [DispId(0x65)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IPropertySetList GetPropertySetList([In, MarshalAs(UnmanagedType.BStr)] string ATypes);
        [DispId(0x66)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IPropertySet GetPropertySetByName([In, MarshalAs(UnmanagedType.BStr)] string AName);
    }

    [ComImport]
    [Guid("744A67B8-42FD-4D8D-B251-078EA288810A")]
    [TypeIdentifier]
    public interface IStringsObject
    {
        [DispId(0xcc)]
        int Add([In, MarshalAs(UnmanagedType.BStr)] string Value);
    }

    /// <summary>
    /// For this enum, the runtime matches the TypeIdentifier scope and identifier pair to decide
    /// type equivalence.
    /// </summary>
    [Guid("F73CFD59-87B0-4069-AA59-468C7FDEF8D5")]
    [TypeIdentifier("76A3DA18-2A93-40FE-8A6E-41F7E1665EC9", @"RentaRel.CustomActionApi.Interop.StatusType")]
    public enum StatusType
    {
        /// <summary>
        /// Members take implicit values 0 to 4 in order; for example, stError is 3. COM passes only
        /// the integer, so reordering these members changes what each value means to the other
        /// side.
        /// </summary>
        stInformation,
        stSuccess,
        stWarning,
        stError,
        stDebug
    }
}
