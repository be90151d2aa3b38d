/*
 * The desktop VisibleRegionCapture reads in the program: window state from user32 and DWM, and
 * screen pixels copied with GDI. Gdi also renders into a top-down 32-bit bitmap for the isolated
 * capture worker, so both copy pixels the same way.
 */
using System.Runtime.InteropServices;

namespace QuaveRel.Windows;

internal sealed class NativeVisibleDesktop : IVisibleDesktop
{
    private const int GwlStyle = -16, GwlExStyle = -20, GaRoot = 2, GwHwndPrev = 3;
    private const long WsChild = 0x40000000, WsExToolWindow = 0x80, WsExTransparent = 0x20;
    private const int DwmwaExtendedFrameBounds = 9, DwmwaCloaked = 14;

    public VisibleWindowState Inspect(nint hwnd)
    {
        // The desktop rectangle is read before the window check, so even an invalid result carries
        // the current desktop bounds.
        var desktop = new PixelBounds(GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));
        // A window that no longer exists gives process id 0, empty bounds and Valid false, and no
        // other native call is made for it.
        if (!IsWindow(hwnd)) return new VisibleWindowState(0, default, desktop, Valid: false);
        GetWindowThreadProcessId(hwnd, out var pid);
        var bounds = Bounds(hwnd);
        var exStyle = (long)GetWindowLongPtr(hwnd, GwlExStyle);
        // The affinity value only means something when affinityKnown is true, so both are passed
        // on and the caller can tell a failed query from affinity 0.
        var affinityKnown = GetWindowDisplayAffinity(hwnd, out var affinity);
        // TopLevel holds only when the root ancestor is the window itself, so a window with a
        // parent is not top-level.
        return new VisibleWindowState((int)pid, bounds, desktop,
            Visible: IsWindowVisible(hwnd), Minimized: IsIconic(hwnd), TopLevel: GetAncestor(hwnd, GaRoot) == hwnd,
            Child: (GetWindowLongPtr(hwnd, GwlStyle) & WsChild) != 0, Cloaked: Cloaked(hwnd),
            ToolWindow: (exStyle & WsExToolWindow) != 0, AffinityKnown: affinityKnown, Affinity: affinity,
            Occluded: Occluded(hwnd, bounds));
    }

    public byte[] Copy(PixelBounds bounds)
    {
        // The screen device context is released in the finally block whether Render returns bytes,
        // returns null or throws.
        var screen = GetDC(0);
        if (screen == 0) throw new InvalidOperationException("Screen device context unavailable");
        try
        {
            // The bitmap has the size of bounds, and BitBlt copies the screen area starting at
            // bounds.Left and bounds.Top into its corner at 0,0; a false from BitBlt makes Render
            // return null, which becomes an exception here.
            return Gdi.Render(screen, bounds.Width, bounds.Height,
                target => BitBlt(target, 0, 0, bounds.Width, bounds.Height, screen, bounds.Left, bounds.Top, 0x00CC0020 | 0x40000000))
                ?? throw new InvalidOperationException("Screen copy failed");
        }
        finally { ReleaseDC(0, screen); }
    }

    /// <summary>The frame DWM draws, without the invisible resize borders; the window rectangle if DWM cannot say.</summary>
    private static PixelBounds Bounds(nint hwnd)
    {
        // A negative HRESULT from DWM falls back to GetWindowRect, which writes the same r; when
        // both fail the window gets default, empty bounds.
        if (DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out Rect r, Marshal.SizeOf<Rect>()) < 0 && !GetWindowRect(hwnd, out r)) return default;
        return new PixelBounds(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    /// <summary>
    /// When the DWM query fails, the window counts as not cloaked.
    /// </summary>
    private static bool Cloaked(nint hwnd) => DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, sizeof(int)) >= 0 && cloaked != 0;

    /// <summary>
    /// Any visible, uncloaked window above this one in the z-order that overlaps it covers it;
    /// click-through overlays do not count.
    /// </summary>
    private static bool Occluded(nint hwnd, PixelBounds bounds)
    {
        // Each step moves one window up the z-order, until GetWindow returns 0 above the topmost
        // window.
        for (var above = GetWindow(hwnd, GwHwndPrev); above != 0; above = GetWindow(above, GwHwndPrev))
        {
            // Hidden, minimized and cloaked windows, and click-through ones, are passed over and
            // do not stop the walk.
            if (!IsWindowVisible(above) || IsIconic(above) || Cloaked(above)
                || (GetWindowLongPtr(above, GwlExStyle) & WsExTransparent) != 0) continue;
            var other = Bounds(above);
            // All comparisons are strict, so windows that only share an edge do not overlap: with
            // bounds.Right at 100 and other.Left at 100, the first test fails. A window with empty
            // bounds never covers.
            if (other.Width > 0 && other.Height > 0 && other.Left < bounds.Right && bounds.Left < other.Right
                && other.Top < bounds.Bottom && bounds.Top < other.Bottom) return true;
        }
        return false;
    }

    private struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, int flags);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, int command);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] internal static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint target, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out Rect value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
}

internal static class Gdi
{
    /// <summary>
    /// Lets draw paint into a memory device context that holds a top-down 32-bit bitmap of the given
    /// size, and returns its BGRA bytes; null when a GDI object cannot be made or draw fails.
    /// </summary>
    public static byte[]? Render(nint compatible, int width, int height, Func<nint, bool> draw)
    {
        // The memory context is made compatible with the given one, which the caller keeps owning
        // and releasing.
        var memory = CreateCompatibleDC(compatible);
        if (memory == 0) return null;
        // Size is that of the BITMAPINFOHEADER alone, without the colour entry.
        var info = new BitmapInfo { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
        // The bits pointer points into memory that belongs to the bitmap and stays valid only
        // until DeleteObject.
        var bitmap = CreateDIBSection(compatible, ref info, 0, out var bits, 0, 0);
        try
        {
            if (bitmap == 0 || bits == 0) return null;
            // The previous object is selected back in the inner finally, so the bitmap is no
            // longer selected when the outer finally deletes it.
            var previous = SelectObject(memory, bitmap);
            try
            {
                if (!draw(memory)) return null;
                // GdiFlush lets GDI finish any batched drawing before the bits are read.
                GdiFlush();
                // checked turns a size whose byte count does not fit in an int into an
                // OverflowException instead of a wrapped length.
                var bytes = new byte[checked(width * height * 4)];
                Marshal.Copy(bits, bytes, 0, bytes.Length);
                return bytes;
            }
            finally { SelectObject(memory, previous); }
        }
        finally
        {
            // A zero bitmap is never deleted, but the memory context is always deleted, whichever
            // path returns.
            if (bitmap != 0) DeleteObject(bitmap);
            DeleteDC(memory);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo { public int Size, Width, Height; public short Planes, BitCount; public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant, Colors; }
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint dc, ref BitmapInfo info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint value);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint value);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
}
