/*
 * The start. Main picks the mode from the arguments: the NDJSON feed (no mode), --diagnose,
 * --gifts-dump, or the isolated capture worker. The feed runs the capture loop and the gift reader
 * in the background, turns RuntimeState and the media sessions into state and level lines on a
 * short tick, and applies control lines from standard input until that ends or Ctrl+C is pressed.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using QuaveRel.Core;
using QuaveRel.Windows;

namespace QuaveRel.Feed;

/// <summary>The mode the command line asks for, with the transport actions for --diagnose and the gift options.</summary>
public sealed record Launch(string Mode, IReadOnlyDictionary<string, string> Actions, CompanionGiftReader.Options Gifts, bool All = false);

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Per-monitor (v2) DPI awareness: window rectangles, metrics and the screen DC in physical
        // pixels, as DWM's frame bounds and the candidate sizes are.
        if (OperatingSystem.IsWindows()) SetProcessDpiAwarenessContext(-4);
        Launch launch;
        try { launch = Parse(args); }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
        switch (launch.Mode)
        {
            case "capture-worker":
                return IsolatedCaptureWorker.Run(launch.Actions["pipe"], (nint)long.Parse(launch.Actions["window"]), int.Parse(launch.Actions["process"]));
            case "diagnose":
                await Diagnose.Run(Console.OpenStandardOutput(), launch.Actions);
                return 0;
            case "gifts-dump":
                Console.OutputEncoding = Encoding.UTF8;
                // Where the system has no UI Automation at all, the dump says so and fails.
                try { CompanionGiftReader.Dump(launch.Gifts, Console.Out, all: launch.All); }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
                {
                    Console.Error.WriteLine("UI 自动化用不了：" + ex.GetType().Name);
                    return 1;
                }
                return 0;
        }
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        await LyricFeed.Run(launch.Gifts, Console.OpenStandardOutput(), Console.In, stop.Token);
        return 0;
    }

    /// <summary>
    /// Modes: feed (none given), diagnose (--diagnose with --play, --pause, --next or --prev and a
    /// player id), gifts-dump (--gifts-dump, --all), capture-worker (the worker argument, a pipe
    /// name, a window handle and a process id). --gift-process, --gift-title and --gift-names fill
    /// the gift options; the names file is loaded here.
    /// </summary>
    public static Launch Parse(IReadOnlyList<string> args)
    {
        if (args.Count == 4 && args[0] == IsolatedCaptureWorker.Argument)
            return new Launch("capture-worker", new Dictionary<string, string> { ["pipe"] = args[1], ["window"] = args[2], ["process"] = args[3] }, new());
        string mode = "feed", process = new CompanionGiftReader.Options().Process;
        string? title = null;
        GiftNames? names = null;
        var all = false;
        var actions = new Dictionary<string, string>();
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--diagnose": mode = "diagnose"; break;
                case "--gifts-dump": mode = "gifts-dump"; break;
                case "--all": all = true; break;
                case "--play" or "--pause" or "--next" or "--prev": actions[args[i]] = Value(args, ref i); break;
                case "--gift-process": process = Value(args, ref i); break;
                case "--gift-title": title = Value(args, ref i); break;
                case "--gift-names": names = GiftNames.Load(Value(args, ref i)); break;
                default: throw new ArgumentException("未知参数：" + args[i]);
            }
        }
        return new Launch(mode, actions, new CompanionGiftReader.Options(process, title, names), all);
    }

    private static string Value(IReadOnlyList<string> args, ref int i) =>
        ++i < args.Count ? args[i] : throw new ArgumentException(args[i - 1] + " 缺少取值");

    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(nint value);
}

/// <summary>
/// The feed's tick: state lines from RuntimeState with eased progress and the media session's song
/// and timeline, and level lines from the current player's audio peak. Windows, media sessions and
/// audio are read only where the system offers them; where it does not, the fields stay empty.
/// </summary>
public sealed class LyricFeed(RuntimeState state, FeedWriter writer)
{
    public const int TickMs = 100;
    /// <summary>How often the player windows and the media session are read again.</summary>
    public const int SourcesMs = 500;
    private static readonly JsonSerializerOptions ControlJson = new() { PropertyNameCaseInsensitive = true };
    private readonly LyricProgressSmoother smoother = new();
    private readonly BeatEnvelope envelope = new();
    private readonly BeatGate beat = new();
    private IReadOnlyList<WindowSnapshot> windows = [];
    private MediaReading? media;
    private SongInfo? windowSong;
    private Task? sources;
    private long sourcesAt = long.MinValue / 2;

    /// <summary>
    /// Writes hello, then runs until the token is cancelled or the input ends. The capture loop is
    /// disposed only once it has ended, and the gift reader after it.
    /// </summary>
    public static async Task Run(CompanionGiftReader.Options gifts, Stream output, TextReader input, CancellationToken token)
    {
        var writer = new FeedWriter(output);
        writer.Hello("feed");
        var state = new RuntimeState();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var capture = new CaptureLoop(state);
        var loop = Task.Run(() => capture.Run(stop.Token));
        var reader = new CompanionGiftReader(writer, gifts);
        reader.Start();
        _ = Task.Run(async () =>
        {
            try { while (await input.ReadLineAsync(stop.Token) is { } line) Control(line, state); }
            finally { stop.Cancel(); }
        });
        var feed = new LyricFeed(state, writer);
        try
        {
            while (!stop.IsCancellationRequested)
            {
                feed.Tick(Environment.TickCount64);
                await Task.Delay(TickMs, stop.Token);
            }
        }
        catch (OperationCanceledException) { }
        await WorkerLifetime.StopAsync(loop, capture.Dispose, TimeSpan.FromSeconds(3));
        reader.Dispose();
        await state.Journal.DisposeAsync();
    }

    /// <summary>
    /// One control line: {"gifts": true|false} switches gift reading; any other object is a
    /// ControlUpdate (Hidden, Player, Running) for RuntimeState. False for a line that is neither or
    /// that RuntimeState refuses.
    /// </summary>
    public static bool Control(string line, RuntimeState state)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (root.TryGetProperty("gifts", out var gifts) && gifts.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                GiftSwitch.Enabled = gifts.GetBoolean();
                return true;
            }
            return root.Deserialize<ControlUpdate>(ControlJson) is { } update && state.SetControl(update);
        }
        catch (JsonException) { return false; }
    }

    public void Tick(long now)
    {
        var (lyric, _, message) = state.Read();
        var player = lyric.Player.Length > 0 ? lyric.Player : media?.Player ?? "";
        // The sources are read in the background, one read at a time, and used once they are in.
        if (sources is null or { IsCompleted: true } && now - sourcesAt >= SourcesMs)
        {
            sourcesAt = now;
            sources = Task.Run(() => Refresh(player));
        }
        var shown = smoother.Update(lyric.Presentation, now).Presentation;
        // Without a presentation the text's lines are sent without progress.
        IReadOnlyList<LyricLine> lines = shown?.Lines
            ?? lyric.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(t => new LyricLine(t, new LyricTextBox(0, 0, 0, 0))).ToArray();
        var reading = media;
        writer.State(new FeedState(lyric.Player, lyric.Visible, state.CaptureStatus, message, lyric.Revision, lines,
            reading?.Song ?? windowSong, reading?.Timeline, reading?.Playing), now);
        var level = Level(player);
        if (beat.ShouldWrite(level, now)) writer.Level(level, player);
    }

    private async Task Refresh(string player)
    {
        try { windows = PlayerWindows.All(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { windows = []; }
        try { media = await MediaSessionReader.ReadAsync(player); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { media = null; }
        windowSong = player.Length > 0 ? SongTitles.FromWindows(player, windows) : PlayerWindows.AnySong(windows)?.Song;
    }

    /// <summary>The player's pulse from its loudest sounding session; null in silence or without audio.</summary>
    private double? Level(string player)
    {
        if (player.Length > 0)
        {
            try
            {
                var current = windows;
                var processes = current.Where(w => PlayerProfiles.Match(w)?.Id == player).Select(w => w.ProcessId).ToHashSet();
                var peak = PlayerAudioDiscovery.Read(current).Levels
                    .Where(l => processes.Contains(l.ProcessId) && l.Active && !l.Muted).Select(l => l.Peak).DefaultIfEmpty(0).Max();
                if (peak > 0.0001) return envelope.Push(peak);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
        envelope.Reset();
        return null;
    }
}
