/*
 * Makes the capture item for one window through IGraphicsCaptureItemInterop, the COM factory
 * interface that Windows.Graphics.Capture offers for window handles.
 */
using System.Runtime.InteropServices;

namespace QuaveRel.Windows;

internal static class CaptureItemAbi
{
    /// <summary>IID of Windows.Graphics.Capture.IGraphicsCaptureItem.</summary>
    private static readonly Guid ItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>
    /// Calls the interop's CreateForWindow (the slot after IUnknown's three) and returns the new
    /// item's ABI pointer, which the caller releases. A failed HRESULT is thrown.
    /// </summary>
    public static unsafe nint CreateForWindow(nint interopFactory, nint hwnd)
    {
        var create = (delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)((nint*)*(nint*)interopFactory)[3];
        var iid = ItemIid;
        nint item = 0;
        Marshal.ThrowExceptionForHR(create(interopFactory, hwnd, &iid, &item));
        return item;
    }
}
