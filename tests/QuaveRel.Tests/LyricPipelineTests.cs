/*
 * Tests the stages that turn lyric readings into displayed state, using explicit millisecond
 * timestamps. LyricGate decides from readings over time whether text is shown, and when it is
 * hidden again after silence or a source change. LyricObservationFusion chooses between an
 * accessibility reading and an OCR reading. LyricProgressSmoother animates karaoke progress
 * between readings.
 */
using QuaveRel.Core;

namespace QuaveRel.Tests;

public class LyricPipelineTests
{
    private static readonly LyricTextBox Box = new(0, 0, 100, 20);

    private static LyricObservation Ocr(string text, LyricPresentation? presentation = null, double confidence = 0.9) =>
        new("s1", "netease", text, confidence, ExtractionKind.Ocr, presentation);

    [Fact]
    public void GateShowsOcrTextAfterTwoReadingsAndHidesItAfterSilence()
    {
        var gate = new LyricGate();
        // OCR text needs a second matching reading: the first, at 100, stays hidden, and the
        // second, at 200, shows it.
        Assert.False(gate.Observe(Ocr("hello"), 100).Visible);
        var shown = gate.Observe(Ocr("hello"), 200);
        Assert.True(shown.Visible);
        Assert.Equal(("hello", "tracking", "netease"), (shown.Text, shown.Status, shown.Player));
        // One bad frame does not blank the panel, 1500 ms without an accepted one does.
        Assert.True(gate.Observe(Ocr("hello", confidence: 0.5), 300).Visible);
        // The last accepted reading was at 200, so the text is still visible at 1699 and hidden at
        // 1700, 1500 ms later. The clearing also bumps the revision.
        Assert.True(gate.Advance(1699).Visible);
        var cleared = gate.Advance(1700);
        Assert.False(cleared.Visible);
        Assert.Equal("searching", cleared.Status);
        Assert.True(cleared.Revision > shown.Revision);
    }

    [Fact]
    public void GateAcceptsAccessibleTextAtOnceAndRestartsOnANewSource()
    {
        var gate = new LyricGate();
        var accessible = new LyricObservation("s1", "kugou", "line\r\n\u200Bnext ", 1, ExtractionKind.Accessibility);
        var state = gate.Observe(accessible, 10);
        // Accessible text is shown on its first reading. Line breaks are normalised, the
        // zero-width space is removed and trailing spaces are trimmed.
        Assert.Equal("line\nnext", state.Text);
        var switched = gate.BeginSource("s2");
        Assert.Equal(("", false, "stabilizing"), (switched.Text, switched.Visible, switched.Status));
        // After a switch to s2, a reading tagged with another source is not shown.
        Assert.False(gate.Observe(Ocr("x1") with { SourceId = "s3" }, 20).Visible);
        Assert.Equal("unavailable", gate.Suspend().Status);
    }

    [Fact]
    public void GateKeepsProgressOnlyForFreshActiveLinesOfTheAcceptedText()
    {
        var gate = new LyricGate();
        var presentation = new LyricPresentation(LyricFlow.Horizontal, [new LyricLine("hello", Box, 0.4, true)], 100);
        gate.Observe(Ocr("hello", presentation), 100);
        var state = gate.Observe(Ocr("hello", presentation), 150);
        // Progress observed at 100 is still fresh at 150, so 0.4 passes through.
        Assert.Equal(0.4, state.Presentation!.Lines[0].Progress);
        // Older than 1000 ms: the line stays but loses its progress.
        Assert.Null(gate.Observe(Ocr("hello", presentation), 1200).Presentation!.Lines[0].Progress);
        // Lines that do not spell the accepted text, or a broken box, drop the presentation.
        Assert.Null(gate.Observe(Ocr("hello", presentation with { Lines = [new LyricLine("other", Box)] }), 1250).Presentation);
        Assert.Null(gate.Observe(Ocr("hello", presentation with { Lines = [new LyricLine("hello", new LyricTextBox(5, 0, 5, 20))] }), 1300).Presentation);
    }

    [Fact]
    public void FusionLetsTwoConfirmedOcrLinesCompleteASingleAccessibleLine()
    {
        var fusion = new LyricObservationFusion();
        var two = new LyricPresentation(LyricFlow.Horizontal, [new LyricLine("Hello world", Box), new LyricLine("Next", Box)]);
        var pixels = Ocr("Helloworld\nNext", two);
        var accessible = new LyricObservation("s1", "netease", "Hello world", 1, ExtractionKind.Accessibility);
        // The OCR text matches the accessible line apart from a space and adds a second line, so
        // the OCR reading is chosen.
        Assert.Same(pixels, fusion.Select(accessible, pixels, 0));
        // Without a pixel reading, a confirmed one up to 1000 ms old stands in.
        fusion.Select(null, pixels, 100);
        // The reading confirmed at 100 still stands in at 1100, exactly 1000 ms later, but not at
        // 1101.
        Assert.Same(pixels, fusion.Select(accessible, null, 1100));
        Assert.Same(accessible, fusion.Select(accessible, null, 1101));
        // Another player's reading never adds to the accessible one; equal text only lends its layout.
        Assert.Same(accessible, fusion.Select(accessible, pixels with { Player = "kugou" }, 1200));
        var same = fusion.Select(accessible, Ocr("Hello world", two), 1300);
        // Equal text keeps the accessibility kind and text and borrows the OCR presentation.
        Assert.Equal(("Hello world", ExtractionKind.Accessibility, two), (same!.Text, same.Kind, same.Presentation));
    }

    [Fact]
    public void SmootherGlidesForwardJumpsBackAndDropsStaleProgress()
    {
        var smoother = new LyricProgressSmoother();
        LyricPresentation At(double progress, long observed) =>
            new(LyricFlow.Horizontal, [new LyricLine("a", Box, progress, true)], observed);
        // The first progress value is taken at once, without animation.
        Assert.Equal(0.4, smoother.Update(At(0.4, 1000), 1000).Presentation!.Lines[0].Progress);
        var gliding = smoother.Update(At(0.6, 1000), 1000);
        Assert.True(gliding.Animating);
        // The glide from 0.4 to 0.6 is halfway, at 0.5, after 50 ms and complete at 1100, 100 ms
        // after it began.
        Assert.Equal(0.5, smoother.Update(At(0.6, 1000), 1050).Presentation!.Lines[0].Progress!.Value, 6);
        Assert.Equal(0.6, smoother.Update(At(0.6, 1000), 1100).Presentation!.Lines[0].Progress);
        // A backward move is not animated; it jumps straight to 0.2.
        Assert.Equal(0.2, smoother.Update(At(0.2, 1100), 1100).Presentation!.Lines[0].Progress);
        var stale = smoother.Update(At(0.3, 1100), 2101).Presentation!.Lines[0];
        // At 2101 the reading observed at 1100 is 1001 ms old, so the line loses both its progress
        // and its active flag.
        Assert.Equal((null, false), (stale.Progress, stale.Active));
        // The key joins the flow, the line text and its progress to four decimals.
        Assert.Equal("Horizontal|a:0.2500", LyricProgressSmoother.VisualKey(At(0.25, 0)));
    }
}
