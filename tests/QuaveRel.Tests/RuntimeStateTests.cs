/*
 * Exercises RuntimeState and FeedWriter. RuntimeState holds the current lyric line, the capture
 * control with its generation counter, and a style saved to a JSON file. Lines are published with
 * the generation read from ReadCaptureControl, and control changes make earlier generations stale.
 * Saved styles persist, so a fresh RuntimeState on the same path reads them back. FeedWriter emits
 * newline-delimited JSON and skips repeats. Each test works in its own temporary folder, which is
 * removed on Dispose.
 */
using System.Text;
using System.Text.Json;
using QuaveRel.Core;
using QuaveRel.Feed;
using QuaveRel.Windows;

namespace QuaveRel.Tests;

public sealed class RuntimeStateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private string StylePath => Path.Combine(folder, "style.json");

    public void Dispose() => Directory.Delete(folder, true);

    internal static LyricState Line(string player, string text) => new(1, player + ":1", player, text, true, "tracking");

    [Fact]
    public void PublishedLinesReachReadAndSnapshotUnlessStaleOrFromAnotherPinnedPlayer()
    {
        var state = new RuntimeState(StylePath);
        var generation = state.ReadCaptureControl().Generation;
        state.Publish(Line("netease", "hello"), "reading", generation, "tracking");
        Assert.Equal(("hello", "reading", "tracking"), (state.Read().lyric.Text, state.Read().diagnostic, state.CaptureStatus));
        var snapshot = JsonSerializer.SerializeToElement(state.Snapshot());
        Assert.Equal("hello", snapshot.GetProperty("Text").GetString());
        // A generation one below the current one is stale, so this line is ignored and "hello"
        // stays.
        state.Publish(Line("netease", "old"), "x", generation - 1);
        Assert.Equal("hello", state.Read().lyric.Text);
        Assert.True(state.SetControl(new ControlUpdate(Player: "kugou")));
        state.Publish(Line("netease", "other"), "x", state.ReadCaptureControl().Generation);
        // While kugou is pinned, a netease line is dropped; the text is empty because the pin
        // itself cleared the line.
        Assert.Equal("", state.Read().lyric.Text);
        // An unknown status is derived from the line.
        state.Publish(Line("kugou", "mine"), "x", state.ReadCaptureControl().Generation, "bogus");
        Assert.Equal(("mine", "tracking"), (state.Read().lyric.Text, state.CaptureStatus));
    }

    [Fact]
    public void ControlChangesBumpTheGenerationClearTheLineAndMaskText()
    {
        var state = new RuntimeState(StylePath);
        // An update with nothing set, or one naming "spotify", changes nothing and returns false.
        Assert.False(state.SetControl(new ControlUpdate()));
        Assert.False(state.SetControl(new ControlUpdate(Player: "spotify")));
        state.Publish(Line("netease", "hello"), "x");
        Assert.True(state.SetControl(new ControlUpdate(Hidden: true)));
        // Hiding blanks the line, makes it invisible and sets its status to "hidden", yet leaves
        // the generation at 0. The pin and the stop below each raise the generation by one.
        Assert.Equal(("", false, "hidden", 0L), (state.Read().lyric.Text, state.Read().lyric.Visible, state.Read().lyric.Status, state.ReadCaptureControl().Generation));
        Assert.True(state.SetControl(new ControlUpdate(Hidden: false, Player: "netease")));
        var (control, generation) = state.ReadCaptureControl();
        Assert.Equal((1L, "netease", "", "switching"), (generation, control.Player, state.Read().lyric.Text, state.Read().lyric.Status));
        Assert.True(state.SetControl(new ControlUpdate(Running: false)));
        Assert.Equal((2L, "stopped", "stopped"), (state.ReadCaptureControl().Generation, state.CaptureStatus, state.ReadForRender().Lyric.Status));
        // Once capture is stopped, a publish without a generation is not shown.
        state.Publish(Line("netease", "late"), "x");
        Assert.Equal("", state.Read().lyric.Text);
    }

    [Fact]
    public void StyleIsSavedRestoredAndCheckedAndOnlyChangesAreLogged()
    {
        var state = new RuntimeState(StylePath);
        var style = state.Read().style with { Size = 100, Color = "#112233" };
        Assert.True(state.SetStyle(style));
        Assert.Equal(style, new RuntimeState(StylePath).Read().style);
        // A weight of 500 alone is refused, as is a color that is not hex. The same weight is
        // accepted when it comes together with Font "sans".
        Assert.False(state.SetStyle(style with { Weight = 500 }));
        Assert.False(state.SetStyle(style with { Color = "red" }));
        Assert.True(state.SetStyle(style with { Font = "sans", Weight = 500 }));
        File.WriteAllText(StylePath, "{broken");
        // A corrupt file loads the same defaults as a missing one, compared here by Size.
        Assert.Equal(new RuntimeState(StylePath).Read().style.Size, new RuntimeState(Path.Combine(folder, "none.json")).Read().style.Size);
        // When given a previous style, Settings lists only what differs, with Leading formatted as
        // "1.5". Without one, it lists all 32 settings.
        var changed = LyricStyleDiagnostics.Settings(style with { Leading = 1.5 }, style);
        Assert.Equal("1.5", changed.Single(p => p.Key == LogSetting.Leading).Value);
        Assert.Single(changed);
        Assert.Equal(32, LyricStyleDiagnostics.Settings(style).Count);
    }

    [Fact]
    public void AStyleSavedWithoutProgressModeKeepsItsValuesAndTurnsSingleIntoAuto()
    {
        var old = new RuntimeState(Path.Combine(folder, "none.json")).Read().style with { Font = "sans", Weight = 500, Size = 120, Layout = "single" };
        var saved = JsonSerializer.SerializeToNode(old)!.AsObject();
        // Removes ProgressMode and every key serialized after it, so the file lacks those
        // settings.
        foreach (var key in saved.Select(p => p.Key).SkipWhile(k => k != "ProgressMode").ToList()) saved.Remove(key);
        File.WriteAllText(StylePath, saved.ToJsonString());
        var style = new RuntimeState(StylePath).Read().style;
        Assert.Equal(("sans", 500, 120, "auto", "both"), (style.Font, style.Weight, style.Size, style.Layout, style.ProgressMode));
    }

    /// <summary>
    /// Splits the output on newlines and parses each non-empty line as its own JSON document.
    /// </summary>
    private static List<JsonElement> Lines(MemoryStream output) =>
        Encoding.UTF8.GetString(output.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList();

    [Fact]
    public void FeedWriterWritesNdjsonAndDropsRepeats()
    {
        var output = new MemoryStream();
        var writer = new FeedWriter(output);
        writer.Hello("feed");
        var state = new FeedState("netease", true, "tracking", "m", 3, [new LyricLine("a", new(0, 0, 1, 1), 0.12345, true)],
            new SongInfo("Song", "Band"), new MediaTimeline(1730, 200_000, true));
        Assert.True(writer.State(state, 0));
        // Only the timeline moved, 500 ms after the last write, so nothing is written. The
        // unchanged state is written again at 1000 ms, and a new position at 1100 ms is also
        // written.
        Assert.False(writer.State(state with { Timeline = new MediaTimeline(1740, 200_000, true) }, 500));
        Assert.True(writer.State(state, 1000));
        Assert.True(writer.State(state with { Timeline = new MediaTimeline(1750, 200_000, true) }, 1100));
        Assert.True(writer.GiftStatus("live", "ok"));
        Assert.False(writer.GiftStatus("live", "ok"));
        writer.Level(0.456, "netease");
        writer.Level(null, "netease");
        writer.Level(double.NaN, "kugou");
        var lines = Lines(output);
        Assert.Equal(["hello", "state", "state", "state", "gifts", "level", "level", "level"], lines.Select(l => l.GetProperty("t").GetString()));
        Assert.Equal("netease", lines[0].GetProperty("players")[2].GetString());
        // Progress is rounded to three decimals, so 0.12345 becomes 0.123.
        Assert.Equal((0.123, 1730L, "Band"), (lines[1].GetProperty("lines")[0].GetProperty("progress").GetDouble(),
            lines[1].GetProperty("timeline").GetProperty("positionMs").GetInt64(), lines[1].GetProperty("song").GetProperty("artist").GetString()));
        // Levels are rounded to two decimals, so 0.456 becomes 0.46.
        Assert.Equal(0.46, lines[5].GetProperty("v").GetDouble());
        Assert.Equal((JsonValueKind.Null, false), (lines[6].GetProperty("v").ValueKind, lines[6].TryGetProperty("src", out _)));
        // Null and NaN both write v as null. src is left out for null input but kept for NaN.
        Assert.Equal((JsonValueKind.Null, "kugou"), (lines[7].GetProperty("v").ValueKind, lines[7].GetProperty("src").GetString()));
        Assert.Equal(8, writer.Written);
    }
}
