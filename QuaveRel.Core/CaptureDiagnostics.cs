/*
 * Gathers counters and state from the capture loop under one lock and hands out consistent
 * snapshots of them. Each poll starts with ObserveWindows, which filters windows through player
 * profiles and fresh audio levels. Later calls record the frame source, frames, accessibility
 * reads, reconnects, OCR timing, status transitions and faults, and most of them also move the
 * last-reached stage. Snapshot copies everything in one locked step, so a reader never sees
 * counters from different moments, and it copies the window list and fault queue out of the live
 * state.
 */
using System.Text.Json;

namespace QuaveRel.Core;

/// <summary>
/// Snapshot only sets the fields it has; the defaults here give an empty selected player, zeroed
/// OCR timing and empty lists.
/// </summary>
public sealed record CaptureDiagnosticSnapshot
{
    public int SchemaVersion { get; init; } = 1;
    public bool WindowsAcceptance { get; init; }
    public long UptimeMs { get; init; }
    public long Polls { get; init; }
    public long CandidatePolls { get; init; }
    public long CapturedFrames { get; init; }
    public long AccessibleReads { get; init; }
    public long Reconnects { get; init; }
    public long UnchangedPolls { get; init; }
    public long QuietRefreshes { get; init; }
    public long MissedRepaintRefreshes { get; init; }
    public long StatusChanges { get; init; }
    public long WaitingFrameEntries { get; init; }
    public long OcrReturnedLines { get; init; }
    public long OcrAcceptedLines { get; init; }
    public WindowFrameMethod FrameMethod { get; init; }
    public CaptureWindowTraits WindowTraits { get; init; }
    public bool ModelSessionLoaded { get; init; }
    public bool AudioAvailable { get; init; }
    public int AudiblePlayers { get; init; }
    public string SelectedPlayer { get; init; } = "";
    public DiagnosticStage LastStage { get; init; }
    public TimingSummary OcrTiming { get; init; } = new(0, 0, 0, 0);
    /// <summary>
    /// Holds at most 32 entries, one per window that matched a player profile.
    /// </summary>
    public IReadOnlyList<TargetWindowDiagnostic> Windows { get; init; } = [];
    /// <summary>
    /// Holds at most the 16 most recent faults, oldest first.
    /// </summary>
    public IReadOnlyList<DiagnosticFault> Faults { get; init; } = [];
}

/// <summary>Central fixed-cardinality counters. Native objects and pixel data cannot enter this type.</summary>
public sealed class CaptureDiagnostics
{
    private readonly object sync = new();
    private readonly Queue<DiagnosticFault> faults = new();
    private TargetWindowDiagnostic[] windows = Array.Empty<TargetWindowDiagnostic>();
    /// <summary>
    /// startedAt is the baseline for uptime and fault times; the counters only grow and are never
    /// reset.
    /// </summary>
    private long startedAt, polls, candidates, frames, accessible, reconnects, unchangedPolls, quietRefreshes;
    private long missedRepaints, statusChanges, waitingFrameEntries, ocrCount, returnedLines, acceptedLines;
    private string captureStatus = "", selected = "";
    private WindowFrameMethod frameMethod;
    /// <summary>
    /// Null means no source has been recorded since the last BeginCaptureSource.
    /// </summary>
    private CaptureWindowTraits? windowTraits;
    /// <summary>
    /// These aggregate only OCR durations that passed validation; the mean is derived in Snapshot.
    /// </summary>
    private double totalMs, lastMs, maxMs;
    private bool modelLoaded, audioAvailable;
    private int audiblePlayers;
    private DiagnosticStage stage;

    public CaptureDiagnostics(long startedAt) => this.startedAt = startedAt;

    public void ObserveWindows(IEnumerable<WindowSnapshot> input, WindowCandidate? candidate, PlaybackSnapshot playback, long now)
    {
        // Windows that match no player profile are dropped before anything else is computed.
        var tagged = input.Select(w => (w, p: PlayerProfiles.Match(w))).Where(x => x.p is not null).ToArray();
        // Audio counts only if sampled within the last 2000 ms and not in the future: CapturedAt
        // 10000 is fresh at now 11500 and stale at 12500.
        bool audioFresh = playback.Available && now >= playback.CapturedAt && now - playback.CapturedAt <= 2000;
        // A process is audible when a level is active, unmuted, finite and has a peak above 0.0001
        // and at most 1; stale audio gives an empty set.
        var audible = audioFresh ? playback.Levels
            .Where(x => x.Active && !x.Muted && double.IsFinite(x.Peak) && x.Peak is > 0.0001 and <= 1)
            .Select(x => x.ProcessId).ToHashSet() : [];
        // Only the first 32 matched windows are kept, each with a cleaned class name, the
        // lyric-marker flag, whether CandidateSelector ranks it and whether its process is
        // audible.
        var retained = tagged.Take(32).Select(x => new TargetWindowDiagnostic(
            x.p.Id, ClassName(x.w.ClassName), x.w.Width, x.w.Height, x.w.Dpi, x.w.Layered,
            HasLyricMarker(x.w), CandidateSelector.Rank(x.w) is not null, audible.Contains(x.w.ProcessId))).ToArray();
        // A null candidate, or one whose profile id is not among the known profiles, gives an
        // empty id and the poll is not counted as a candidate poll.
        string selectedId = PlayerProfiles.All.Any(p => p.Id == candidate?.Profile.Id) ? candidate!.Profile.Id : "";
        lock (sync)
        {
            polls++;
            if (selectedId.Length > 0) candidates++;
            windows = retained;
            selected = selectedId;
            audioAvailable = audioFresh;
            // Counts distinct profile ids across all matched windows, not only the 32 kept, so two
            // sounding windows of one player count once.
            audiblePlayers = tagged.Where(x => audible.Contains(x.w.ProcessId)).Select(x => x.p.Id).Distinct().Count();
            stage = DiagnosticStage.SourceSelection;
        }
    }

    /// <summary>Clears coherent source metadata when no source is attempted in this poll.</summary>
    public void BeginCaptureSource()
    {
        lock (sync) { frameMethod = WindowFrameMethod.None; windowTraits = null; }
    }

    /// <summary>
    /// Method and traits are written under the same lock, so a snapshot never pairs one source's
    /// method with another's traits.
    /// </summary>
    public void FrameSource(WindowFrameMethod method, CaptureWindowTraits traits)
    {
        lock (sync) { frameMethod = method; windowTraits = traits; }
    }

    public void ModelLoaded() { lock (sync) modelLoaded = true; }

    public void Frame() { lock (sync) { frames++; stage = DiagnosticStage.CaptureFrame; } }

    public void Accessibility() { lock (sync) { accessible++; stage = DiagnosticStage.Accessibility; } }
    public void Reconnect() { lock (sync) { reconnects++; stage = DiagnosticStage.Reconnect; } }
    /// <summary>
    /// These three counters leave the last stage unchanged.
    /// </summary>
    public void UnchangedPoll() { lock (sync) unchangedPolls++; }
    public void QuietRefresh() { lock (sync) quietRefreshes++; }
    public void MissedRepaints() { lock (sync) missedRepaints++; }

    public void Status(string code)
    {
        lock (sync)
        {
            // Repeats are ignored, so statusChanges counts transitions and waitingFrameEntries
            // counts entries into "waiting-frame", not polls spent there.
            if (code == captureStatus) return;
            captureStatus = code;
            statusChanges++;
            if (code == "waiting-frame") waitingFrameEntries++;
        }
    }

    public void Ocr(double durationMs, int returned, int accepted)
    {
        // Invalid durations drop the whole call, including its line counts.
        if (!double.IsFinite(durationMs) || durationMs < 0) return;
        lock (sync)
        {
            ocrCount++;
            lastMs = durationMs;
            totalMs += durationMs;
            maxMs = Math.Max(maxMs, durationMs);
            returnedLines += Math.Max(0, returned);
            // Accepted lines are clamped into 0..returned: returned 5 with accepted 7 adds 5, and
            // a negative returned adds 0 to both.
            acceptedLines += Math.Clamp(accepted, 0, Math.Max(0, returned));
            stage = DiagnosticStage.Ocr;
        }
    }

    public void Stage(DiagnosticStage value) { lock (sync) stage = value; }

    public void Fault(DiagnosticStage value, Exception error, long now)
    {
        // For a NativeInteropException, the inner exception, when present, supplies the type name
        // and HRESULT, and the wrapper supplies the operation; other exceptions record
        // NativeOperation.None.
        var native = error as NativeInteropException;
        var cause = native?.InnerException ?? error;
        // The HRESULT becomes eight uppercase hex digits, so -2147467259 is recorded as
        // 0x80004005.
        var fault = new DiagnosticFault(value, cause.GetType().Name, "0x" + cause.HResult.ToString("X8"),
            Math.Max(0, now - startedAt), native?.Operation ?? NativeOperation.None);
        lock (sync)
        {
            // The fault also becomes the last stage; the queue then evicts the oldest entries so
            // it never holds more than 16.
            stage = value;
            while (faults.Count >= 16) faults.Dequeue();
            faults.Enqueue(fault);
        }
    }

    public CaptureDiagnosticSnapshot Snapshot(long now)
    {
        lock (sync) return new CaptureDiagnosticSnapshot
        {
            FrameMethod = frameMethod, WindowTraits = windowTraits,
            UptimeMs = Math.Max(0, now - startedAt), Polls = polls, CandidatePolls = candidates,
            CapturedFrames = frames, AccessibleReads = accessible, Reconnects = reconnects,
            UnchangedPolls = unchangedPolls, QuietRefreshes = quietRefreshes,
            MissedRepaintRefreshes = missedRepaints, StatusChanges = statusChanges,
            WaitingFrameEntries = waitingFrameEntries, OcrReturnedLines = returnedLines,
            OcrAcceptedLines = acceptedLines, ModelSessionLoaded = modelLoaded,
            AudioAvailable = audioAvailable, AudiblePlayers = audiblePlayers, SelectedPlayer = selected,
            LastStage = stage, OcrTiming = new TimingSummary(ocrCount,
                ocrCount == 0 ? 0 : totalMs / ocrCount, lastMs, maxMs),
            Windows = windows.ToArray(), Faults = faults.ToArray()
        };
    }

    /// <summary>
    /// Keeps letters, digits and # - . _ and caps the result at 96 characters, so "Foo Bar!"
    /// becomes "FooBar".
    /// </summary>
    private static string ClassName(string value) => new(value.Where(c =>
        char.IsLetterOrDigit(c) || c is '#' or '-' or '.' or '_').Take(96).ToArray());
    /// <summary>
    /// Matches either marker in the title or class name, ignoring case.
    /// </summary>
    private static bool HasLyricMarker(WindowSnapshot w) =>
        (w.Title + " " + w.ClassName).Contains("歌词", StringComparison.OrdinalIgnoreCase)
        || (w.Title + " " + w.ClassName).Contains("lyric", StringComparison.OrdinalIgnoreCase);
}
