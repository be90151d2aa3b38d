/*
 * Exercises the capture pipeline through small fakes and synthetic frames: the isolated capture
 * request and header checks, VisibleRegionCapture fed by a scripted desktop, cleanup ordering,
 * recovery timing and karaoke progress read from drawn pixels. Header builds response bytes field
 * by field so each protocol test varies one value at a time. The karaoke tests draw lines with
 * SkiaSharp, then hand the raw pixels and line boxes to the tracker.
 */
using System.Buffers.Binary;
using QuaveRel.Core;
using QuaveRel.Windows;
using SkiaSharp;

namespace QuaveRel.Tests;

public class CaptureTests
{
    /// <summary>
    /// Writes a well-formed response with version 1 at offset 4, then status, sequence, width,
    /// height, payload length and process id as little-endian fields, all within
    /// IsolatedCaptureProtocol.ResponseBytes.
    /// </summary>
    private static byte[] Header(uint sequence, int pid, ushort status, uint width, uint height, uint payload)
    {
        var bytes = new byte[IsolatedCaptureProtocol.ResponseBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, IsolatedCaptureProtocol.ResponseMagic);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(6), status);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(12), width);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(16), height);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(20), payload);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(24), (uint)pid);
        return bytes;
    }

    [Fact]
    public void ProtocolTrustsOnlyAMatchingWellFormedHeader()
    {
        // Sequence zero is refused outright, so a valid request always carries a nonzero sequence.
        Assert.Throws<ArgumentOutOfRangeException>(() => IsolatedCaptureProtocol.Request(0));
        // The sequence 7 appears little-endian at offset 8, the same offset Header uses for the
        // response sequence.
        Assert.Equal(new byte[] { 0x4C, 0x44, 0x43, 0x51, 1, 0, 1, 0, 7, 0, 0, 0, 0, 0, 0, 0 }, IsolatedCaptureProtocol.Request(7));
        // Accepted because sequence and pid match and the payload equals width × height × 4: 100 ×
        // 20 × 4 = 8000.
        Assert.True(IsolatedCaptureProtocol.TryHeader(Header(7, 40, 0, 100, 20, 8000), 7, 40, out var ok));
        Assert.Equal(new IsolatedCaptureHeader(IsolatedCaptureStatus.Ok, 100, 20, 8000), ok);
        Assert.True(IsolatedCaptureProtocol.TryHeader(Header(7, 40, (ushort)IsolatedCaptureStatus.BlankFrame, 0, 0, 0), 7, 40, out var blank));
        Assert.Equal("BlankFrame", blank.Status.ToString());
        // Each following case changes one field: pid 41 instead of 40, then sequence 8 instead of
        // 7, then a payload one byte short at 7999.
        Assert.False(IsolatedCaptureProtocol.TryHeader(Header(7, 41, 0, 100, 20, 8000), 7, 40, out _));
        Assert.False(IsolatedCaptureProtocol.TryHeader(Header(8, 40, 0, 100, 20, 8000), 7, 40, out _));
        Assert.False(IsolatedCaptureProtocol.TryHeader(Header(7, 40, 0, 100, 20, 7999), 7, 40, out _));
        // Status 14 is rejected, and status 2 is rejected even with a 1×1 frame whose 4-byte
        // payload matches.
        Assert.False(IsolatedCaptureProtocol.TryHeader(Header(7, 40, 14, 0, 0, 0), 7, 40, out _));
        Assert.False(IsolatedCaptureProtocol.TryHeader(Header(7, 40, 2, 1, 1, 4), 7, 40, out _));
    }

    /// <summary>
    /// Inspect returns queued states in order and then keeps repeating the last one, so a single
    /// queued state serves both inspections of a TakeLatest.
    /// </summary>
    private sealed class Desktop : IVisibleDesktop
    {
        public Queue<VisibleWindowState> States = new();
        public VisibleWindowState Last = null!;
        public VisibleWindowState Inspect(nint hwnd) => Last = States.Count > 0 ? States.Dequeue() : Last;
        /// <summary>
        /// Every copied byte is 7, so any 255 in a frame must come from VisibleRegionCapture.
        /// </summary>
        public byte[] Copy(PixelBounds bounds) => Enumerable.Repeat((byte)7, bounds.Width * bounds.Height * 4).ToArray();
    }

    /// <summary>
    /// A 4×2 window at (10, 10) well inside a 1920×1080 desktop, owned by process 40.
    /// </summary>
    private static readonly VisibleWindowState Shown = new(40, new PixelBounds(10, 10, 4, 2), new PixelBounds(0, 0, 1920, 1080));

    [Fact]
    public void VisibleRegionReturnsAStableFrameAndRefusesAnUnusableWindow()
    {
        // Three states: one for the constructor and one for each of the two inspections around the
        // copy.
        var desktop = new Desktop { States = new([Shown, Shown, Shown]) };
        var capture = new VisibleRegionCapture(1, desktop, 40);
        var frame = capture.TakeLatest()!;
        // Byte 3 is the first pixel's alpha, forced to 255; byte 0 keeps the copied 7.
        Assert.Equal((4, 2, 255, 7), (frame.Width, frame.Height, frame.Bgra[3], frame.Bgra[0]));
        void Refused(string message, params VisibleWindowState[] states)
        {
            desktop.States = new(states);
            Assert.Null(capture.TakeLatest());
            Assert.Equal((message, true), (capture.Error, capture.WaitingForVisibility));
        }
        // The start inspection passes but the end one has moved one pixel, so the frame is dropped
        // with the position message.
        Refused("桌面歌词位置正在变化，正在自动跟随。", Shown, Shown with { Bounds = new PixelBounds(11, 10, 4, 2) });
        Refused("正在等待桌面歌词显示。", Shown with { Visible = false });
        Refused("桌面歌词被其他窗口遮住，正在等待恢复显示。", Shown with { Occluded = true });
        // Left 1918 plus width 4 gives a right edge of 1922, past the desktop's 1920.
        Refused("请让桌面歌词完整显示在屏幕内，软件会自动跟随。", Shown with { Bounds = new PixelBounds(1918, 10, 4, 2) });
        Refused("当前歌词窗口限制画面捕获，暂时无法读取。", Shown with { Affinity = 1 });
        Refused("桌面歌词窗口已变化，正在重新寻找。", Shown with { ProcessId = 41 });
        // The window's process 40 does not match the expected 41, so construction throws.
        Assert.Throws<InvalidOperationException>(() => new VisibleRegionCapture(1, new Desktop { States = new([Shown]) }, 41));
    }

    [Fact]
    public void CleanupRunsEachActionOnceNewestFirstAndReportsFailures()
    {
        var order = new List<string>();
        var faults = new List<Exception>();
        // Exceptions from cleanup actions are handed to faults.Add instead of escaping Dispose.
        var cleanup = new ResourceCleanup(faults.Add);
        cleanup.Add(() => order.Add("first"));
        cleanup.Add(() => throw new InvalidOperationException("unhook"));
        var owned = cleanup.Own(new Disposable(() => order.Add("owned")));
        Assert.NotNull(owned);
        cleanup.Dispose();
        cleanup.Dispose();
        // Newest first: the owned disposable runs, the throwing action only adds to faults, then
        // "first" runs; the second Dispose adds nothing.
        Assert.Equal(["owned", "first"], order);
        Assert.Equal("unhook", faults.Single().Message);
    }

    private sealed class Disposable(Action action) : IDisposable { public void Dispose() => action(); }

    [Fact]
    public void RecoveryHoldsAnUnchangedLyricRefreshesAfterQuietAndRebuildsAStall()
    {
        var recovery = new CaptureRecovery();
        // Timing starts at 0; ShouldRebuild turns true exactly at StallMs and is false again one
        // millisecond later.
        recovery.Begin(0);
        Assert.False(recovery.IsUnchanged(100));
        Assert.False(recovery.ShouldRebuild(CaptureRecovery.StallMs - 1));
        Assert.True(recovery.ShouldRebuild(CaptureRecovery.StallMs));
        Assert.False(recovery.ShouldRebuild(CaptureRecovery.StallMs + 1));
        // After a frame at 3000 the lyric counts as unchanged at 4000.
        recovery.Frame(3000, false);
        var health = new CaptureHealthPolicy();
        health.Begin(0);
        health.Observe(3000, CaptureFrameQuality.Content);
        Assert.True(recovery.IsUnchanged(4000));
        // One frame, then silence: the quiet refresh is due before the health policy calls the still lyric stale.
        Assert.False(health.TryStartProbe(3000 + CaptureRecovery.QuietRefreshMs, verifiedLyricWindow: true, trustedAccessibleText: false));
        Assert.False(recovery.ShouldRefresh(3000 + CaptureRecovery.QuietRefreshMs - 1));
        Assert.True(recovery.ShouldRefresh(3000 + CaptureRecovery.QuietRefreshMs));
        Assert.True(recovery.Refreshing);
        // While a refresh is in flight, a later check does not start another.
        Assert.False(recovery.ShouldRefresh(6500));
        // A refresh that brings a changed frame was a missed repaint: the next refresh comes sooner.
        recovery.Frame(6100, missedRepaint: true);
        Assert.False(recovery.Refreshing);
        Assert.True(recovery.ShouldRefresh(6100 + CaptureRecovery.MissedRepaintRefreshMs));
        // A refresh that brings nothing stalls.
        Assert.True(recovery.IsUnchanged(7100 + CaptureRecovery.StallMs - 1));
        Assert.False(recovery.IsUnchanged(7100 + CaptureRecovery.StallMs));
        Assert.True(recovery.ShouldRebuild(7100 + CaptureRecovery.StallMs));
        Assert.False(recovery.Refreshing);
    }

    /// <summary>
    /// The font is loaded from a fixed system path, so these tests need that file present.
    /// </summary>
    private static readonly SKFont Font = new(SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"), 40);

    /// <summary>
    /// Draws a karaoke line on black: the whole text in white, then the part before the cut again in
    /// sung; a cut of 0 leaves it unsung. Returns the expected progress along the ink.
    /// </summary>
    private static double Karaoke(SKCanvas canvas, string text, float x, float y, double cut, SKColor sung, SKColor rest, bool vertical = false)
    {
        using var paint = new SKPaint { Color = rest, IsAntialias = true };
        // Vertical text is split into one glyph per row, 44 pixels apart; horizontal text is drawn
        // in one call.
        var glyphs = vertical ? text.Select((c, i) => (c.ToString(), x, y + i * 44f)).ToArray() : [(text, x, y)];
        foreach (var (g, gx, gy) in glyphs) canvas.DrawText(g, gx, gy, Font, paint);
        var bounds = vertical
            ? new SKRect(x, y - 30, x + 40, y + (text.Length - 1) * 44f)
            : new SKRect(x, y - 30, x + Font.MeasureText(text, out var b) + b.Left, y);
        // The sung edge lies at the cut fraction of the box: 0.4 across a 100-pixel box gives an
        // edge 40 pixels in.
        var edge = vertical ? bounds.Top + (float)cut * bounds.Height : bounds.Left + (float)cut * bounds.Width;
        canvas.Save();
        // Clipping to the area before the edge repaints only that part in the sung colour.
        canvas.ClipRect(vertical ? new SKRect(0, 0, 1000, edge) : new SKRect(0, 0, edge, 1000));
        paint.Color = sung;
        foreach (var (g, gx, gy) in glyphs) canvas.DrawText(g, gx, gy, Font, paint);
        canvas.Restore();
        return cut;
    }

    private static (int, int, byte[]) Frame(int width, int height, Action<SKCanvas> draw)
    {
        // Black background in BGRA with premultiplied alpha; bitmap.Bytes returns those bytes for
        // the tracker.
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Black);
        draw(canvas);
        return (width, height, bitmap.Bytes);
    }

    [Fact]
    public void KaraokeProgressIsReadFromTheSungColourAlongTheLine()
    {
        var tracker = new KaraokeProgressTracker();
        var (w, h, pixels) = Frame(520, 130, c =>
        {
            Karaoke(c, "Hello world", 20, 50, 0.4, SKColors.DeepSkyBlue, SKColors.White);
            Karaoke(c, "Next line", 20, 115, 0, SKColors.DeepSkyBlue, SKColors.White);
        });
        var presentation = new LyricPresentation(LyricFlow.Horizontal,
            [new LyricLine("Hello world", new(10, 10, 500, 62)), new LyricLine("Next line", new(10, 75, 500, 127))]);
        var result = tracker.Analyze(w, h, pixels, presentation, 1234);
        Assert.Equal(1234, result.ObservedAtMs);
        Assert.True(result.Lines[0].Active);
        // The first line was cut at 0.4 and must read between 0.35 and 0.45; the second, with cut
        // 0, has no progress and is inactive.
        Assert.InRange(result.Lines[0].Progress!.Value, 0.35, 0.45);
        Assert.Equal((null, false), (result.Lines[1].Progress, result.Lines[1].Active));

        var (vw, vh, vertical) = Frame(80, 260, c => Karaoke(c, "ABCDE", 20, 40, 0.6, SKColors.Orange, SKColors.White, vertical: true));
        var column = tracker.Analyze(vw, vh, vertical, new LyricPresentation(LyricFlow.Vertical, [new LyricLine("ABCDE", new(5, 0, 75, 250))]), 1).Lines[0];
        // The column was cut at 0.6 from the top and must read between 0.5 and 0.7.
        Assert.InRange(column.Progress!.Value, 0.5, 0.7);
    }

    [Fact]
    public void KaraokeKeepsTheLearnedSungColourUntilReset()
    {
        var tracker = new KaraokeProgressTracker();
        var box = new LyricPresentation(LyricFlow.Horizontal, [new LyricLine("Hello world", new(10, 10, 500, 62))]);
        var (w, h, blueSung) = Frame(520, 70, c => Karaoke(c, "Hello world", 20, 50, 0.5, SKColors.DeepSkyBlue, SKColors.White));
        // The first analysis learns blue as the sung colour; the tracker keeps it across calls.
        tracker.Analyze(w, h, blueSung, box, 1);
        // The next source sings in white over blue: the learned blue reads the line wrongly until Reset.
        var (_, _, whiteSung) = Frame(520, 70, c => Karaoke(c, "Hello world", 20, 50, 0.3, SKColors.White, SKColors.DeepSkyBlue));
        Assert.False(tracker.Analyze(w, h, whiteSung, box, 2).Lines[0].Progress is >= 0.25 and <= 0.35);
        // After Reset the tracker reads the white-sung line at its drawn cut of 0.3.
        tracker.Reset();
        Assert.InRange(tracker.Analyze(w, h, whiteSung, box, 3).Lines[0].Progress!.Value, 0.25, 0.35);
    }
}
