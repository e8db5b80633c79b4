using System.Runtime.InteropServices;

namespace mshtml
{
    // Summary:
    //     The IHTMLDocument interface, which IHTMLDocument2 inherits.
    [ComImport]
    [TypeIdentifier]
    [Guid("626FC520-A41E-11CF-A731-00A0C9082637")]
    public interface IHTMLDocument
    {
    }
}
