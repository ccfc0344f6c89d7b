Imports System.Runtime.InteropServices

Namespace RentaRel.CustomActionApi.Interop

    ''' <summary>
    ''' The host's store of an action's or options object's properties, looked up by name. Declared
    ''' without TypeIdentifier so that the API and every action assembly see this one type.
    ''' </summary>
    <ComImport>
    <Guid("B625D98D-9F9F-41CB-B9FD-E06BDEE6C934")>
    Public Interface IPropertyStore

        Property PropertyAsString(<[In], MarshalAs(UnmanagedType.BStr)> Name As String) As <MarshalAs(UnmanagedType.BStr)> String

        Property PropertyAsVariant(<[In], MarshalAs(UnmanagedType.BStr)> Name As String) As Object

        Property PropertyAsInteger(<[In], MarshalAs(UnmanagedType.BStr)> Name As String) As Integer

        WriteOnly Property PropertyAsDouble(<[In], MarshalAs(UnmanagedType.BStr)> Name As String) As Double

        WriteOnly Property PropertyAsBoolean(<[In], MarshalAs(UnmanagedType.BStr)> Name As String) As Boolean

        ''' <summary>
        ''' Returns -1 for a name the store does not hold.
        ''' </summary>
        Function IndexOf(<[In], MarshalAs(UnmanagedType.BStr)> Name As String) As Integer

        ''' <summary>
        ''' The host's IProperty at that index, typed Object because IProperty is declared in the API.
        ''' </summary>
        ReadOnly Property Items(<[In]> Index As Integer) As Object

    End Interface

End Namespace
