namespace RentaRel.CustomActionApi.Interop
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The host's side of a call into an action. Only the members the actions call are declared;
    /// the dispatch ids are the numbers the host binds to.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("E0EAC693-1761-49B9-A2A4-EB91E44CDDEF")]
    public interface ICustomActionExecuteContext
    {
        IPropertyStore Properties { [DispId(0xc9)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        IFileSetService FileSetService { [DispId(0xca)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        IPropertySetService PropertySetService { [DispId(0xcb)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        IProjectObjectService ProjectObjectService { [DispId(0xcc)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        bool IsStopSignalled { [DispId(0xcd)] get; }

        /// <summary>
        /// With ErrorOnUnknown set, an unknown name in the expression raises a COM error.
        /// </summary>
        [DispId(0xce)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string ExpandExpression([In, MarshalAs(UnmanagedType.BStr)] string Expression, [In] bool ErrorOnUnknown);
        [DispId(0xcf)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IOptionsObject GetOptionsObject([In, MarshalAs(UnmanagedType.BStr)] string Category, [In, MarshalAs(UnmanagedType.BStr)] string Name);
        [DispId(0xd0)]
        void SetVariable([In, MarshalAs(UnmanagedType.BStr)] string Name, [In] object Value);
        [DispId(0xd1)]
        void SendLogMessage([In, MarshalAs(UnmanagedType.BStr)] string Message, [In] StatusType Status);
        [DispId(0xd2)]
        void SendProgressMessage([In, MarshalAs(UnmanagedType.BStr)] string Message, [In] int Percent);
        [DispId(0xd3)]
        void StartMessageGroup([In, MarshalAs(UnmanagedType.BStr)] string GroupName);
        [DispId(0xd4)]
        void EndMessageGroup();
        [DispId(0xd5)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string DecryptString([In, MarshalAs(UnmanagedType.BStr)] string Value);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("EC001BF2-415C-41C3-9515-2DF9C383BB46")]
    public interface ICustomActionValidateContext
    {
        IPropertyStore Properties { [DispId(0xc9)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        IFileSetService FileSetService { [DispId(0xca)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        IPropertySetService PropertySetService { [DispId(0xcb)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(0xce)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string ExpandExpression([In, MarshalAs(UnmanagedType.BStr)] string Expression, [In] bool ErrorOnUnknown);
        [DispId(0xcf)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IOptionsObject GetOptionsObject([In, MarshalAs(UnmanagedType.BStr)] string Category, [In, MarshalAs(UnmanagedType.BStr)] string Name);

        /// <summary>
        /// The host marks the named property with the message.
        /// </summary>
        [DispId(0xd6)]
        void SendValidationErrorMessage([In, MarshalAs(UnmanagedType.BStr)] string PropertyName, [In, MarshalAs(UnmanagedType.BStr)] string Message);
        [DispId(0xd7)]
        void SendOptionsValidationError([In, MarshalAs(UnmanagedType.BStr)] string Message);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("7A04417E-A7AB-49A7-AEAF-128F45597E62")]
    public interface ICustomActionDesignTimeContext
    {
        IPropertyStore Properties { [DispId(0xc9)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        IFileSetService FileSetService { [DispId(0xca)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        IPropertySetService PropertySetService { [DispId(0xcb)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        IProjectObjectService ProjectObjectService { [DispId(0xcc)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(0xce)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string ExpandExpression([In, MarshalAs(UnmanagedType.BStr)] string Expression, [In] bool ErrorOnUnknown);
        [DispId(0xcf)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IOptionsObject GetOptionsObject([In, MarshalAs(UnmanagedType.BStr)] string Category, [In, MarshalAs(UnmanagedType.BStr)] string Name);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("658394D4-A559-49C8-B1FD-DDD1BB105DFF")]
    public interface ICustomActionMailboxContext
    {
        IPropertyStore Properties { [DispId(0xc9)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        IFileSetService FileSetService { [DispId(0xca)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        IPropertySetService PropertySetService { [DispId(0xcb)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(0xce)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string ExpandExpression([In, MarshalAs(UnmanagedType.BStr)] string Expression, [In] bool ErrorOnUnknown);
        [DispId(0xcf)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IOptionsObject GetOptionsObject([In, MarshalAs(UnmanagedType.BStr)] string Category, [In, MarshalAs(UnmanagedType.BStr)] string Name);
    }

    /// <summary>
    /// Project objects, such as a connection, are kept by the host under a name and a category so
    /// that later actions can acquire them; the host reads both from the object itself.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("11BEA235-B847-4965-A7C5-8B7F202A8312")]
    public interface IProjectObjectService
    {
        /// <summary>
        /// Returns null when no object of that name and category is registered.
        /// </summary>
        [DispId(0xc9)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object AquireProjectObject([In, MarshalAs(UnmanagedType.BStr)] string Name, [In, MarshalAs(UnmanagedType.BStr)] string Category);
        [DispId(0xca)]
        void ReleaseObject([In, MarshalAs(UnmanagedType.IUnknown)] object ProjectObject);
        [DispId(0xcb)]
        void RegisterObject([In, MarshalAs(UnmanagedType.IUnknown)] object ProjectObject);
        [DispId(0xcc)]
        void UnRegisterObject([In, MarshalAs(UnmanagedType.IUnknown)] object ProjectObject);
        [DispId(0xcd)]
        bool IsDuplicateObject([In, MarshalAs(UnmanagedType.BStr)] string Name, [In, MarshalAs(UnmanagedType.BStr)] string Category);
    }

    /// <summary>
    /// Called when the action is removed from a project at design time.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("9AF47082-66ED-43C3-9677-C29ABFAFA9E8")]
    public interface ICustomActionDesignTimeCleanup
    {
        void Cleanup([In, MarshalAs(UnmanagedType.Interface)] ICustomActionDesignTimeContext Context);
    }

    /// <summary>
    /// The actions only pass file sets, property sets and arguments on; they call no member.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("17CBAD80-8ABA-4FB6-A556-50DB1C1B04D4")]
    public interface IFileSet
    {
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("0E5B784B-98B8-4C40-B25E-841D677786F0")]
    public interface IPropertySet
    {
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("CD7F9E38-4DD5-44FA-8EC2-1DB3E1E8923C")]
    public interface IArgument
    {
    }
}
