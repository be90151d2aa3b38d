/*
 * Holds the shared runtime state behind one lock: the latest lyric line, the display style and the
 * capture controls. Capture workers call Publish. The state accepts a line only if it belongs to
 * the current capture generation and, when a player is pinned, to that player. SetControl changes
 * the selection, start/stop and hiding; switching player or start/stop bumps the generation, so
 * older workers are shut out. SetStyle checks a style, writes it to disk and then applies it, and
 * the constructor restores it at startup. Snapshot, StudioSnapshot, Read and ReadForRender all go
 * through Output, so hidden or stopped states never expose text.
 */
using QuaveRel.Core;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaveRel.Windows;

/// <summary>
/// Defaults are visible, automatic player choice and running, which is also the state a fresh
/// RuntimeState starts in.
/// </summary>
public sealed record LyricControl(bool Hidden = false, string Player = "auto", bool Running = true);

// Control buttons send only changed fields. Unknown fields are rejected before
// any setting is mutated, preventing typos from silently resetting the rest.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ControlUpdate(bool? Hidden = null, string? Player = null, bool? Running = null);

/// <summary>
/// Every mutable field below is read and written only under sync, so readers always see a lyric,
/// style, control and generation taken together.
/// </summary>
public sealed class RuntimeState
{
    public SessionJournal Journal { get; }
    public ComputerDiagnostic Computer { get; set; } = ComputerDiagnostic.Empty;
    public RuntimePerformanceSample LatestPerformance { get; set; } = RuntimePerformanceSample.Empty;
    /// <summary>
    /// Stopping overrides whatever status the last worker reported, so callers never see a stale
    /// "tracking" after capture ends.
    /// </summary>
    public string CaptureStatus { get { lock (sync) return control.Running ? captureStatus : "stopped"; } }
    public RuntimePerformanceDiagnostics Performance { get; } = new();
    /// <summary>
    /// The diagnostics start from the same monotonic clock that the snapshots later read.
    /// </summary>
    public CaptureDiagnostics Diagnostics { get; } = new(Environment.TickCount64);
    public BridgeDiagnostics Bridge { get; } = new();
    public EditorDiagnostics Editor { get; } = new();
    public NativeOutputDiagnostics NativeOutput { get; } = new();
    public LyricAnalysisDiagnostics Analysis { get; } = new();
    private readonly object sync = new();
    /// <summary>
    /// The initial line is empty, invisible and "searching", at revision 0, so the first reset in
    /// SetControl produces revision 1.
    /// </summary>
    private LyricState lyric = new(0, "", "", "", false, "searching");
    /// <summary>
    /// Used unless the constructor finds a saved style that passes Valid; these values must
    /// themselves satisfy Valid.
    /// </summary>
    private LyricStyle style = new("liu", 86, 400, 600, "float", "#f5f4f1", 3, 67, "center", true, false, 0, "ink", 0, 100, "auto", 90, 1.7, "both", "#b4cfe1", "none", "local", "#b4cfe1", 35, 35, 24, 12, "none", 45, 0, 75, "mist", "");
    private string diagnostic = "正在自动寻找桌面歌词，请开启播放器的桌面歌词。";
    private LyricControl control = new();
    /// <summary>
    /// Grows by one on each player change or start/stop; workers tag their results with the value
    /// they started under.
    /// </summary>
    private long captureGeneration;
    private string captureStatus = "searching";
    private readonly string stylePath;

    public RuntimeState(string? persistedStylePath = null, SessionJournal? journal = null)
    {
        Journal = journal ?? new(
            null,
            typeof(RuntimeState).Assembly.GetName().Version?.ToString(3) ?? "unknown");
        stylePath = persistedStylePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrileLio", "QuaveRelLyrics", "style.json");
        try
        {
            if (File.Exists(stylePath))
            {
                var json = File.ReadAllText(stylePath);
                // Malformed JSON throws JsonException here and is handled by the catch below; the
                // text is parsed a second time only to see which keys are present.
                var saved = JsonSerializer.Deserialize<LyricStyle>(json);
                using var document = JsonDocument.Parse(json);
                // A style saved without a progress mode, under either the current
                // key or the old camelCase one, falls back from "single" to "auto".
                if (saved is not null
                    && !document.RootElement.TryGetProperty("ProgressMode", out _)
                    && !document.RootElement.TryGetProperty("progressMode", out _)
                    && saved.Layout == "single")
                {
                    saved = saved with { Layout = "auto" };
                }
                // A saved style that fails Valid is dropped without a log entry, leaving the
                // defaults in place.
                if (saved is not null && Valid(saved)) style = saved;
            }
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            // The saved appearance is optional. Continue with defaults rather
            // than making a corrupted preference prevent the desktop window.
            Journal.Record(
                LogAction.Fault,
                LogArea.Style,
                error: error);
        }
    }

    /// <summary>
    /// A worker's result is accepted only while running and, if the worker passes a generation,
    /// only for the current one. With a pinned player, visible lines from other players are
    /// dropped; invisible ones still pass so the status can clear.
    /// </summary>
    public void Publish(LyricState value, string message, long? generation = null,
        string? captureStatus = null)
    {
        lock (sync)
        {
            // Hold the selection lock through the state assignment. Otherwise a just-rejected ambiguous
            // worker could publish stale text after a user chooses that same player.
            if (!control.Running || (generation is not null && generation != captureGeneration)) return;
            if (control.Player != "auto" && value.Visible && value.Player != control.Player) return;
            // Logs only transitions in visibility, player or status, so repeated text updates do
            // not flood the journal.
            if (lyric.Visible != value.Visible || lyric.Player != value.Player || lyric.Status != value.Status)
            {
                Journal.Record(LogAction.CaptureStateChanged, LogArea.Capture,
                    new Dictionary<LogSetting, string> { [LogSetting.Player] = value.Player },
                    number: value.Visible ? 1 : 0);
            }
            lyric = value;
            diagnostic = message;
            // A status is used as given only if it is one of the known values. Otherwise it is
            // derived from the line: visible gives "tracking", invisible with status "uncertain"
            // gives "text-pending", and anything else gives "searching".
            this.captureStatus = captureStatus is not null && CaptureStatuses.Contains(captureStatus, StringComparer.Ordinal)
                ? captureStatus
                : value.Visible ? "tracking"
                    : value.Status is "uncertain" or "stabilizing" ? "text-pending" : "searching";
        }
    }

    /// <summary>
    /// Must be called under sync. Stopped takes precedence over hidden, and both blank the text and
    /// presentation while keeping revision, source and player.
    /// </summary>
    private LyricState Output()
    {
        if (!control.Running) return lyric with { Text = "", Visible = false, Status = "stopped", Presentation = null };
        return control.Hidden ? lyric with { Text = "", Visible = false, Status = "hidden", Presentation = null } : lyric;
    }

    /// <summary>
    /// Builds the overlay's view: the masked line, style, control, the status with stop taken into
    /// account, and each known player marked "tracking" only if it is the visible source.
    /// </summary>
    public object Snapshot()
    {
        lock (sync)
        {
            var snapshot = Output();
            return new
            {
                snapshot.Revision,
                snapshot.SourceId,
                snapshot.Player,
                snapshot.Text,
                snapshot.Visible,
                snapshot.Status,
                style,
                control,
                diagnostic,
                captureStatus = control.Running ? captureStatus : "stopped",
                bridge = Bridge.Snapshot(Environment.TickCount64),
                serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                platforms = PlayerProfiles.All.Select(p => new
                {
                    id = p.Id,
                    name = p.Name,
                    state = snapshot.Visible && snapshot.Player == p.Id ? "tracking" : "searching"
                }).ToArray()
            };
        }
    }

    /// <summary>
    /// The editor's view adds presentation, the generation under two names, a monotonic timestamp
    /// and native output diagnostics.
    /// </summary>
    public object StudioSnapshot(bool studioDemo = false)
    {
        lock (sync)
        {
            var snapshot = Output();
            // One tick reading feeds both monotonicMs and the native output snapshot, so they
            // describe the same instant.
            var now = Environment.TickCount64;
            return new
            {
                snapshot.Revision,
                snapshot.SourceId,
                snapshot.Player,
                snapshot.Text,
                snapshot.Visible,
                snapshot.Status,
                snapshot.Presentation,
                style,
                control,
                diagnostic,
                captureStatus = control.Running ? captureStatus : "stopped",
                captureGeneration,
                generation = captureGeneration,
                monotonicMs = now,
                serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                sourceAvailable = true,
                studioDemo,
                nativeOutput = NativeOutput.Snapshot(now),
                platforms = PlayerProfiles.All.Select(p => new
                {
                    id = p.Id,
                    name = p.Name,
                    state = snapshot.Visible && snapshot.Player == p.Id ? "tracking" : "searching"
                }).ToArray()
            };
        }
    }

    /// <summary>
    /// The three values come from one lock, so the line and style always match each other.
    /// </summary>
    public (LyricState lyric, LyricStyle style, string diagnostic) Read()
    { lock (sync) return (Output(), style, diagnostic); }

    public NativeRenderState ReadForRender()
    {
        lock (sync) return new NativeRenderState(Output(), style, captureGeneration);
    }

    /// <summary>
    /// Returns the control and generation as one pair, so a worker can start under a generation
    /// that matches the selection it read.
    /// </summary>
    public (LyricControl Control, long Generation) ReadCaptureControl() { lock (sync) return (control, captureGeneration); }
    public LyricControl ReadControl() { lock (sync) return control; }

    /// <summary>
    /// Returns false with nothing changed for an empty update or an unknown player id. Otherwise it
    /// merges the given fields over the current control.
    /// </summary>
    public bool SetControl(ControlUpdate value)
    {
        // Every command must change at least one runtime-control field, so an
        // empty update is rejected.
        if (value.Hidden is null && value.Player is null && value.Running is null) return false;
        // The check runs before the lock. A valid id is "auto" or one listed in
        // PlayerProfiles.All.
        if (value.Player is not null and not "auto" && !PlayerProfiles.All.Any(p => p.Id == value.Player)) return false;
        lock (sync)
        {
            // Null means keep the current value, so an update that only hides never counts as a
            // start or stop.
            bool running = value.Running ?? control.Running;
            bool playerChanged = value.Player is not null && value.Player != control.Player;
            if (playerChanged || running != control.Running)
            {
                // Selection and editor start/stop create a new source attempt.
                // Old OCR can publish only for its generation.
                captureGeneration++;
                // The line is replaced with an empty, invisible one at the next revision, with
                // status "switching" or "stopped", so the overlay clears at once instead of
                // showing the old player's text.
                lyric = new(lyric.Revision + 1, "", value.Player ?? control.Player, "", false, running ? "switching" : "stopped");
                diagnostic = !running ? "歌词已关闭，采集与输出已停止。"
                    : (value.Player ?? control.Player) == "auto" ? "正在自动确认歌词来源…"
                    : "正在连接指定播放器的桌面歌词…";
                captureStatus = running ? "searching" : "stopped";
            }
            if (playerChanged)
            {
                Journal.Record(LogAction.PlayerChanged, LogArea.Source, new Dictionary<LogSetting, string>
                {
                    [LogSetting.Player] = value.Player!
                });
            }
            if (running != control.Running)
            {
                Journal.Record(running ? LogAction.LyricsStarted : LogAction.LyricsStopped, LogArea.Source);
            }
            // Changing only Hidden reaches just this assignment: no generation bump, no reset and
            // no log entry.
            control = new(value.Hidden ?? control.Hidden, value.Player ?? control.Player, running);
        }
        return true;
    }

    public static readonly string[] Fonts = ["liu", "long", "wenkai", "hand", "ma", "xiaowei", "kuaile", "huangyou", "sans", "serif"];
    public static readonly string[] Scenes = ["none", "poem", "collage", "light", "flow", "scatter", "stairs", "article", "orbit", "dialog", "tilt", "corridor", "gallery", "clock", "quiet"];
    /// <summary>
    /// The only statuses Publish accepts from a worker; anything else is replaced by the derived
    /// one.
    /// </summary>
    private static readonly string[] CaptureStatuses = [
        "searching", "player-not-detected", "lyric-window-not-found", "source-ambiguous", "connecting", "reading-text",
        "text-pending", "waiting-frame", "ocr-unreliable", "tracking", "capture-unavailable", "model-unavailable",
        "window-not-visible", "capture-reconnecting", "stopped"
    ];

    /// <summary>
    /// If the style is rejected, the controls stay as they are. The control update is never empty
    /// and names no player, so the result follows SetStyle.
    /// </summary>
    public bool ApplyAndStart(LyricStyle value)
        => SetStyle(value) && SetControl(new(Hidden: false, Running: true));

    /// <summary>
    /// Returns false for an invalid style. File errors are not caught here and reach the caller,
    /// and the in-memory style and log change only after the file has been replaced.
    /// </summary>
    public bool SetStyle(LyricStyle value)
    {
        if (!Valid(value)) return false;
        lock (sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(stylePath)!);
            var temp = stylePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value));
            // Writing to a temporary file and then moving it over the old one means a failed write
            // leaves the previous saved style whole.
            File.Move(temp, stylePath, true);
            style = value;
            Journal.Record(LogAction.StyleApplied, LogArea.Style,
                LyricStyleDiagnostics.Settings(value));
        }
        return true;
    }

    /// <summary>
    /// Checks each field against its allowed set or range. For weight, sans or serif takes any
    /// multiple of 100 from 200 to 800, so 500 passes and 550 fails. Wenkai takes 300 or 400, and
    /// every other font takes only 400. SceneImage must be empty or 64 characters of lowercase hex.
    /// </summary>
    private static bool Valid(LyricStyle s) =>
        Fonts.Contains(s.Font)
        && s.Size is >= 32 and <= 180 && s.Duration is >= 200 and <= 1500 && s.Spacing is >= 0 and <= 20
        && s.Position is >= 15 and <= 85 && new[] { "float", "fade", "blur", "wipe", "slide", "pop" }.Contains(s.Motion)
        && ColorMath.TryParseHex(s.Color, out _)
        // Only the variable families accept other weights; every other font
        // stays at its single supported weight.
        && ((s.Font is "sans" or "serif" && s.Weight is >= 200 and <= 800 && s.Weight % 100 == 0)
            || (s.Font == "wenkai" && s.Weight is 300 or 400) || (s.Font is not ("sans" or "serif" or "wenkai") && s.Weight == 400))
        && new[] { "left", "center", "right" }.Contains(s.Align) && double.IsFinite(s.Outline) && s.Outline is >= 0 and <= 2
        && new[] { "ink", "dark" }.Contains(s.StrokeTone) && s.Glow is >= 0 and <= 2 && s.Opacity is >= 40 and <= 100
        && new[] { "auto", "single", "double", "vertical", "bubble" }.Contains(s.Layout) && s.Width is >= 40 and <= 94
        && double.IsFinite(s.Leading) && s.Leading is >= 1.1 and <= 1.9
        && new[] { "off", "color", "glow", "both" }.Contains(s.ProgressMode) && ColorMath.TryParseHex(s.ProgressColor, out _)
        && new[] { "none", "glass", "aurora", "mesh", "halo", "starlight", "ribbon", "vinyl", "film", "paper", "track" }.Contains(s.Background)
        && new[] { "local", "full" }.Contains(s.BackgroundScope) && ColorMath.TryParseHex(s.BackgroundColor, out _)
        && s.BackgroundOpacity is >= 0 and <= 90 && s.BackgroundSpeed is >= 0 and <= 100
        && s.BackgroundRadius is >= 0 and <= 80 && s.BackgroundPadding is >= 0 and <= 48
        && Scenes.Contains(s.SceneMode) && s.SceneStrength is >= 0 and <= 100
        && s.SceneBackdropOpacity is >= 0 and <= 100 && s.SceneEffectOpacity is >= 0 and <= 100
        && new[] { "mist", "aurora", "halo", "silk", "paper", "image" }.Contains(s.SceneAtmosphere)
        && s.SceneImage is { Length: 0 or 64 } && s.SceneImage.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}

/// <summary>
/// Turns a style into log settings, either all of them or only the fields that differ from a
/// previous style.
/// </summary>
public static class LyricStyleDiagnostics
{
    /// <summary>
    /// Reflected once and reused for every call.
    /// </summary>
    private static readonly PropertyInfo[] Properties = typeof(LyricStyle).GetProperties();

    public static IReadOnlyDictionary<LogSetting, string> Settings(
        LyricStyle style,
        LyricStyle? previous = null)
    {
        var known = new Dictionary<LogSetting, string>();
        foreach (var property in Properties)
        {
            // Properties with no LogSetting member of the same name are left out of the log.
            if (!Enum.TryParse<LogSetting>(property.Name, out var setting)) continue;
            var value = property.GetValue(style);
            // With a previous style, unchanged values are skipped, so changing only the size
            // yields a single entry.
            if (previous is not null && Equals(value, property.GetValue(previous))) continue;
            // Numbers use the invariant culture, so a leading of 1.7 logs as "1.7" under any
            // locale; a null value logs as an empty string.
            known[setting] = value is IFormattable formattable
                ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
                : value?.ToString() ?? "";
        }
        return known;
    }
}
