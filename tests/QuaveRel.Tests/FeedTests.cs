/*
 * Covers the feed process from published runtime state to newline-delimited JSON lines: a
 * LyricFeed tick turns state into a "state" line, Control applies JSON commands to the state and
 * the static gift switch, Program.Parse picks the run mode from arguments, and Diagnose and the
 * reader helpers map the live system to player names. Each test gets its own temporary folder for
 * the style file through the shared State helper.
 */
using System.Text;
using System.Text.Json;
using QuaveRel.Core;
using QuaveRel.Feed;
using QuaveRel.Windows;

namespace QuaveRel.Tests;

public sealed class FeedTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh folder, and Dispose removes
    /// it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private RuntimeState State() => new(Path.Combine(folder, "style.json"));

    /// <summary>
    /// The output holds one JSON object per line. Lines of other types are skipped, and the last
    /// "state" line is taken as the current one.
    /// </summary>
    private static JsonElement LastState(MemoryStream output) =>
        Encoding.UTF8.GetString(output.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonDocument.Parse(l).RootElement).Last(l => l.GetProperty("t").GetString() == "state");

    [Fact]
    public void APublishedLyricBecomesAStateLineWithItsLinesAndProgress()
    {
        var state = State();
        var now = Environment.TickCount64;
        var presentation = new LyricPresentation(LyricFlow.Horizontal,
            [new LyricLine("Hello", new(0, 0, 50, 20), 0.5, true), new LyricLine("World", new(0, 30, 50, 50))], now);
        // The status comes from the lyric state, and the second argument goes out as the line's
        // "message"; revision 4 goes out as "rev".
        state.Publish(new LyricState(4, "s", "netease", "Hello\nWorld", true, "tracking", presentation), "reading", null, "tracking");
        var output = new MemoryStream();
        new LyricFeed(state, new FeedWriter(output)).Tick(now);
        var line = LastState(output);
        Assert.Equal(("netease", true, "tracking", "reading", 4), (line.GetProperty("player").GetString(), line.GetProperty("visible").GetBoolean(),
            line.GetProperty("status").GetString(), line.GetProperty("message").GetString(), line.GetProperty("rev").GetInt32()));
        var lines = line.GetProperty("lines");
        Assert.Equal(("Hello", 0.5, true), (lines[0].GetProperty("text").GetString(), lines[0].GetProperty("progress").GetDouble(), lines[0].GetProperty("active").GetBoolean()));
        // A line published without progress goes out with a JSON null progress and active set to
        // false.
        Assert.Equal((JsonValueKind.Null, false), (lines[1].GetProperty("progress").ValueKind, lines[1].GetProperty("active").GetBoolean()));
        // Without a presentation the text's lines go out without progress.
        state.Publish(new LyricState(5, "s", "netease", "Plain\nText", true, "tracking"), "reading");
        // A fresh stream means LastState sees only what this feed writes after the second publish.
        var feed = new LyricFeed(state, new FeedWriter(output = new MemoryStream()));
        feed.Tick(now);
        Assert.Equal(["Plain", "Text"], LastState(output).GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("text").GetString()));
    }

    [Fact]
    public void ControlLinesReachRuntimeStateAndTheGiftSwitch()
    {
        var state = State();
        state.Publish(new LyricState(1, "s", "kugou", "secret", true, "tracking"), "m");
        // While hidden, the state line carries no lines, and the lyric text must not appear
        // anywhere in the output.
        Assert.True(LyricFeed.Control("{\"hidden\": true}", state));
        var output = new MemoryStream();
        var feed = new LyricFeed(state, new FeedWriter(output));
        feed.Tick(Environment.TickCount64);
        Assert.Equal(0, LastState(output).GetProperty("lines").GetArrayLength());
        Assert.DoesNotContain("secret", Encoding.UTF8.GetString(output.ToArray()));
        // Keys are matched whatever their case; stopping capture shows up as the "stopped" capture
        // status.
        Assert.True(LyricFeed.Control("{\"Running\": false}", state));
        Assert.Equal("stopped", state.CaptureStatus);
        try
        {
            Assert.True(LyricFeed.Control("{\"gifts\": false}", state));
            Assert.False(GiftSwitch.Enabled);
            Assert.True(LyricFeed.Control("{\"gifts\": true}", state));
            Assert.True(GiftSwitch.Enabled);
        }
        finally { GiftSwitch.Enabled = true; }
        // Malformed, unknown or refused commands change nothing.
        Assert.False(LyricFeed.Control("not json", state));
        Assert.False(LyricFeed.Control("[1]", state));
        Assert.False(LyricFeed.Control("{\"Colour\": 1}", state));
        Assert.False(LyricFeed.Control("{\"Player\": \"spotify\"}", state));
        Assert.False(LyricFeed.Control("{\"gifts\": \"off\"}", state));
        // The refused player leaves "auto" in place, and Running is still false from the accepted
        // command above.
        Assert.Equal(("auto", false), (state.ReadControl().Player, state.ReadControl().Running));
    }

    [Fact]
    public void ArgumentsPickEachMode()
    {
        var names = Path.Combine(folder, "names.txt");
        File.WriteAllLines(names, ["玫瑰 12"]);
        // The names file line "玫瑰 12" gives that gift the id 12.
        var feed = Program.Parse(["--gift-process", "companion", "--gift-title", "直播", "--gift-names", names]);
        Assert.Equal(("feed", "companion", "直播", 12), (feed.Mode, feed.Gifts.Process, feed.Gifts.Title, feed.Gifts.Names!.IdOf("玫瑰")));
        var diagnose = Program.Parse(["--diagnose", "--next", "netease"]);
        Assert.Equal(("diagnose", "netease"), (diagnose.Mode, diagnose.Actions["--next"]));
        var dump = Program.Parse(["--gifts-dump", "--all"]);
        // Without --gift-process, the gift process falls back to the default name checked here.
        Assert.Equal(("gifts-dump", true, "直播伴侣"), (dump.Mode, dump.All, dump.Gifts.Process));
        var worker = Program.Parse(["--capture-worker", "pipe", "1234", "40"]);
        // The two values after the pipe argument are read positionally as the window and the
        // process.
        Assert.Equal(("capture-worker", "1234", "40"), (worker.Mode, worker.Actions["window"], worker.Actions["process"]));
        // Both a known flag used without what it needs and an unknown flag throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => Program.Parse(["--play"]));
        Assert.Throws<ArgumentException>(() => Program.Parse(["--bogus"]));
    }

    [Fact]
    public async Task DiagnoseWritesOneWellFormedObjectWhateverTheSystemOffers()
    {
        var output = new MemoryStream();
        // This runs against the real machine, so only the shape of the single JSON object is
        // checked, not its contents.
        await Diagnose.Run(output);
        var root = JsonDocument.Parse(output.ToArray()).RootElement;
        Assert.Equal(JsonValueKind.Array, root.GetProperty("mediaSessions").ValueKind);
        Assert.Equal(JsonValueKind.Array, root.GetProperty("playerWindows").ValueKind);
        Assert.Equal(JsonValueKind.Array, root.GetProperty("audio").ValueKind);
        Assert.True(root.TryGetProperty("songFromWindows", out _));
    }

    [Fact]
    public void MediaSessionsAndWindowsMapToPlayers()
    {
        Assert.Equal("netease", MediaSessionReader.PlayerOf(@"C:\Program Files\Netease\CloudMusic\cloudmusic.exe"));
        Assert.Equal("qqmusic", MediaSessionReader.PlayerOf("QQMusic.EXE"));
        // A packaged app id that matches no known player maps to the empty string.
        Assert.Equal("", MediaSessionReader.PlayerOf("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic"));
        WindowSnapshot[] windows = [SourceSelectionTests.Window(1, "kugou", "X - Y"), SourceSelectionTests.Window(2, "cloudmusic", "Song - Band")];
        // A "Song - Band" title on the cloudmusic window splits into title and artist. The kugou
        // window alone yields null, so its title is not read as a song.
        Assert.Equal(("netease", new SongInfo("Song", "Band")), PlayerWindows.AnySong(windows));
        Assert.Null(PlayerWindows.AnySong(windows[..1]));
    }
}
