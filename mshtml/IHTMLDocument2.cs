using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace mshtml
{
#pragma warning disable 108

    // Summary:
    //     The IHTMLDocument2 interface represents an HTML document.The IHTMLDocument2
    //     interface inherits from IHTMLDocument.
    [ComImport]
    [TypeIdentifier]
    [Guid("332C4425-26CB-11D0-B483-00C04FD90119")]
    // Declared with one method only, so its calls go through IDispatch by DispId, not a vtable slot.
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument2 : IHTMLDocument
    {
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        [DispId(1065)]
        bool execCommand([In, MarshalAs(UnmanagedType.BStr)] string cmdID, [In, Optional, DefaultParameterValue(false)] bool showUI, [In, Optional, MarshalAs(UnmanagedType.Struct)] object value);
    }
}
