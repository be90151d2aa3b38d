/*
 * Copies the desktop pixels under a lyrics window, but only while the window keeps the identity
 * and state seen when capture began. VisibleRegionCapture reads window state and screen pixels
 * through IVisibleDesktop and checks the state both before and after each copy. Whenever a frame
 * is refused, it publishes a user-facing message and a waiting flag, so callers can keep polling
 * TakeLatest.
 */
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Globalization;
using Windows.Storage.Streams;
using QuaveRel.Core;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
namespace QuaveRel.Windows;
internal readonly record struct PixelBounds(int Left, int Top, int Width, int Height) {
    /// <summary>
    /// Computed as long so that adding Width to Left cannot overflow int during the on-screen edge
    /// comparisons.
    /// </summary>
    public long Right => (long)Left + Width;
    public long Bottom => (long)Top + Height;
}
internal sealed record VisibleWindowState(int ProcessId, PixelBounds Bounds,
    PixelBounds Desktop, bool Valid = true, bool Visible = true,
    bool Minimized = false, bool TopLevel = true, bool Child = false,
    bool Cloaked = false, bool ToolWindow = false, bool AffinityKnown = true,
    uint Affinity = 0, bool Occluded = false);
internal static class CaptureFallback {
    /// <summary>
    /// Permits a fallback only when starting capture failed with this one HResult. Any other
    /// operation or error code is not covered.
    /// </summary>
    public static bool Allowed(NativeOperation operation, Exception error) =>
        operation == NativeOperation.CaptureSessionCreate && error.HResult == unchecked((int)0x80070057);
}
internal interface IVisibleDesktop {
    VisibleWindowState Inspect(nint hwnd);
    byte[] Copy(PixelBounds bounds);
}
internal sealed class VisibleRegionCapture : IDisposable {
    private readonly nint hwnd;
    private readonly IVisibleDesktop desktop;
    private readonly int processId;
    private bool disposed;
    public bool WaitingForVisibility { get; private set; }
    public CaptureWindowTraits Traits { get; private set; }
    public string Error { get; private set; } = "";
    public VisibleRegionCapture(nint hwnd, IVisibleDesktop desktop, int expectedProcessId = 0) {
        this.hwnd = hwnd; this.desktop = desktop;
        // The first inspection fixes the process id for the object's lifetime. An
        // expectedProcessId of zero or less skips the match against a caller-supplied id.
        var first = desktop.Inspect(hwnd);
        if (!first.Valid || first.ProcessId <= 0 ||
            (expectedProcessId > 0 && first.ProcessId != expectedProcessId)) {
            throw new InvalidOperationException("Lyric window identity changed");
        }
        processId = first.ProcessId;
        Traits = Describe(first);
    }
    public CapturedPixels? TakeLatest() {
        if (disposed) return null;
        var start = desktop.Inspect(hwnd);
        Traits = Describe(start);
        Error = Unusable(start) ?? "";
        WaitingForVisibility = Error.Length > 0;
        if (WaitingForVisibility) return null;
        // The copy is bracketed by two inspections, so if the window moved, hid or became covered
        // during the copy, the frame is discarded instead of returning mixed pixels.
        var copied = desktop.Copy(start.Bounds);
        var end = desktop.Inspect(hwnd);
        Traits = Describe(end);
        var rejected = Unusable(end);
        // Record-struct equality compares all four bounds fields, so any move or resize between
        // the two inspections rejects the frame.
        if (rejected != null || end.Bounds != start.Bounds) {
            Error = rejected ?? "桌面歌词位置正在变化，正在自动跟随。";
            WaitingForVisibility = true;
            return null;
        }
        // The bounds have already passed Unusable, so at most 4,194,304 pixels give 16,777,216
        // bytes. An 800×60 window expects 192,000 bytes.
        var pixelCount = checked(start.Bounds.Width * start.Bounds.Height * 4);
        if (copied.Length != pixelCount) throw new InvalidOperationException("Incomplete visible lyric pixels");
        // The last byte of every 4-byte pixel is forced to 255, whatever Copy returned there.
        for (int i = 3; i < copied.Length; i += 4) copied[i] = 255;
        Error = ""; WaitingForVisibility = false;
        return new(start.Bounds.Width, start.Bounds.Height, copied);
    }
    private string? Unusable(VisibleWindowState state) {
        // Checks run in a fixed order and the first failure supplies the message, so identity
        // changes are reported before visibility or placement problems.
        if (!state.Valid || state.ProcessId != processId) return "桌面歌词窗口已变化，正在重新寻找。";
        if (!state.TopLevel || state.Child) return "当前歌词窗口暂不支持兼容读取。";
        if (!state.Visible || state.Minimized || state.Cloaked) return "正在等待桌面歌词显示。";
        if (state.AffinityKnown && state.Affinity != 0) return "当前歌词窗口限制画面捕获，暂时无法读取。";
        var bounds = state.Bounds;
        var desktop = state.Desktop;
        if (bounds.Width is < 1 or > 8192 || bounds.Height is < 1 or > 2048 ||
            (long)bounds.Width * bounds.Height > 4_194_304L || desktop.Width < 1 || desktop.Height < 1 ||
            bounds.Left < desktop.Left || bounds.Top < desktop.Top ||
            bounds.Right > desktop.Right || bounds.Bottom > desktop.Bottom) {
            return "请让桌面歌词完整显示在屏幕内，软件会自动跟随。";
        }
        if (state.Occluded) return "桌面歌词被其他窗口遮住，正在等待恢复显示。";
        return null;
    }
    private static CaptureWindowTraits Describe(VisibleWindowState state) => new(
        state.Valid, state.TopLevel, state.ToolWindow, state.Child, state.Cloaked,
        state.AffinityKnown, state.Affinity, state.Occluded);
    public void Dispose() { disposed = true; }
}
