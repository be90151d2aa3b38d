/*
 * The far end of IsolatedWindowClient: the program started with the worker argument serves one
 * window over the client's pipe. For each request it checks that the window is still there, owned
 * by the same process, shown and allowed to be captured, renders it with PrintWindow into a 32-bit
 * bitmap, refuses a blank frame, and answers with the response header and the BGRA pixels, or a
 * failure status and no payload. It ends when the client closes the pipe.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace QuaveRel.Windows;

internal static class IsolatedCaptureWorker
{
    public const string Argument = "--capture-worker";
    private const uint PrintRenderFullContent = 2;

    public static int Run(string pipeName, nint hwnd, int processId)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        pipe.Connect(IsolatedWindowClient.ReplyTimeoutMs);
        var request = new byte[IsolatedCaptureProtocol.RequestBytes];
        while (pipe.ReadAtLeast(request, request.Length, throwOnEndOfStream: false) == request.Length)
        {
            var sequence = BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(8));
            var valid = BinaryPrimitives.ReadUInt32LittleEndian(request) == IsolatedCaptureProtocol.RequestMagic
                && BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(4)) == 0x0001_0001 && sequence != 0;
            var (status, width, height, pixels) = valid ? Capture(hwnd, processId) : (IsolatedCaptureStatus.InvalidRequest, 0, 0, null);
            var head = new byte[IsolatedCaptureProtocol.ResponseBytes];
            BinaryPrimitives.WriteUInt32LittleEndian(head, IsolatedCaptureProtocol.ResponseMagic);
            BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(4), 1);
            BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(6), (ushort)status);
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(8), sequence);
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), (uint)width);
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(16), (uint)height);
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(20), (uint)(pixels?.Length ?? 0));
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(24), (uint)Environment.ProcessId);
            pipe.Write(head);
            if (pixels is not null) pipe.Write(pixels);
            pipe.Flush();
        }
        return 0;
    }

    private static (IsolatedCaptureStatus, int, int, byte[]?) Capture(nint hwnd, int processId)
    {
        try
        {
            if (!IsWindow(hwnd)) return (IsolatedCaptureStatus.InvalidWindow, 0, 0, null);
            GetWindowThreadProcessId(hwnd, out var owner);
            if ((int)owner != processId) return (IsolatedCaptureStatus.ProcessMismatch, 0, 0, null);
            if (IsIconic(hwnd)) return (IsolatedCaptureStatus.Minimized, 0, 0, null);
            if (!IsWindowVisible(hwnd)) return (IsolatedCaptureStatus.HiddenWindow, 0, 0, null);
            if (!NativeVisibleDesktop.GetWindowDisplayAffinity(hwnd, out var affinity)) return (IsolatedCaptureStatus.AffinityUnavailable, 0, 0, null);
            if (affinity != 0) return (IsolatedCaptureStatus.ProtectedWindow, 0, 0, null);
            if (!GetWindowRect(hwnd, out var r) || r.Right <= r.Left || r.Bottom <= r.Top) return (IsolatedCaptureStatus.InvalidBounds, 0, 0, null);
            int width = r.Right - r.Left, height = r.Bottom - r.Top;
            if (width > IsolatedCaptureProtocol.MaxAxis || height > IsolatedCaptureProtocol.MaxAxis || (long)width * height > IsolatedCaptureProtocol.MaxPixels)
                return (IsolatedCaptureStatus.InvalidDimensions, 0, 0, null);
            var screen = GetDC(0);
            if (screen == 0) return (IsolatedCaptureStatus.GdiUnavailable, 0, 0, null);
            var printed = true;
            byte[]? pixels;
            try { pixels = Gdi.Render(screen, width, height, target => printed = PrintWindow(hwnd, target, PrintRenderFullContent)); }
            finally { ReleaseDC(0, screen); }
            if (!printed) return (IsolatedCaptureStatus.PrintFailed, 0, 0, null);
            if (pixels is null) return (IsolatedCaptureStatus.GdiUnavailable, 0, 0, null);
            // GDI leaves the fourth byte of a 32-bit DIB unused, normally 0: a frame without any
            // alpha is opaque. A frame with real alpha goes as it is.
            var alpha = false;
            for (var i = 3; i < pixels.Length && !alpha; i += 4) alpha = pixels[i] != 0;
            if (!alpha) for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
            // A frame of one single colour shows nothing of the window.
            var first = BinaryPrimitives.ReadUInt32LittleEndian(pixels);
            for (var i = 4; i < pixels.Length; i += 4)
                if (BinaryPrimitives.ReadUInt32LittleEndian(pixels.AsSpan(i)) != first) return (IsolatedCaptureStatus.Ok, width, height, pixels);
            return (IsolatedCaptureStatus.BlankFrame, 0, 0, null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return (IsolatedCaptureStatus.InternalError, 0, 0, null);
        }
    }

    private struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint dc, uint flags);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
}
