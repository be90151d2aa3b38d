/*
 * Counts lyric analysis frames and keeps only the latest bounded counts, flow, capture mode and
 * allow-listed reason strings, all under one lock, so any thread can record work and read a
 * consistent immutable snapshot. Observe updates the per-frame cell. ObserveIsolation records a
 * probe reason and counts attempts. ResetProbeSource clears only the last reason, and Snapshot
 * copies every field at once.
 */
namespace QuaveRel.Core;

/// <summary>
/// Immutable, content-free rolling aggregate of live lyric work. It deliberately
/// contains no pixels, text, titles, paths, tokens, errors, or owner identifiers.
/// </summary>
public sealed record LyricAnalysisSnapshot(
    long Frames,
    long RejectedFrames,
    int RawRegions,
    int SelectedLines,
    int KnownProgressLines,
    LyricFlow Flow,
    WindowFrameMethod CaptureMode,
    string Isolation,
    string LastProbeReason = "NotAttempted",
    long ProbeRequests = 0)
{
    public static readonly LyricAnalysisSnapshot Empty = new(0, 0, 0, 0, 0, LyricFlow.Horizontal, WindowFrameMethod.None, "NotAttempted");
}

/// <summary>
/// Aggregates fixed-cardinality lyric diagnostics. Isolation has one rolling
/// cell only, avoiding unbounded target/failure matrices.
/// </summary>
public sealed class LyricAnalysisDiagnostics
{
    /// <summary>
    /// Fixed vocabulary of reason strings. Any other value, including null, is stored as
    /// Unavailable, so stored reasons never carry caller-supplied text.
    /// </summary>
    private static readonly string[] Allowed = [
        "None","NotAttempted","NotNeeded",
        "Disposed","Cancelled","Timeout","TruncatedResponse","ProtocolError","WorkerIoFailure","WorkerLifetimeUnavailable","WorkerUnavailable","InvalidRequest","InvalidWindow","IdentityChanged","Unavailable",
        "CaptureRestricted","InvalidDimensions","PrintFailed","BlankFrame","InternalError",
        "ProcessMismatch","InvalidBounds","Minimized","ProtectedWindow","AffinityUnavailable","HiddenWindow","WindowChanged","GdiUnavailable","ResourceFailure"
    ];
    private readonly object sync = new();
    /// <summary>
    /// Running totals that only grow; nothing in this class resets them.
    /// </summary>
    private long frames, rejected, probeRequests;
    private int raw, selected, known;
    private LyricFlow flow;
    private WindowFrameMethod method;
    private string isolation = "NotAttempted", lastProbeReason = "NotAttempted";

    public void Observe(
        int rawRegions,
        int selectedLines,
        int progressLines,
        LyricFlow direction,
        WindowFrameMethod mode,
        string failure)
    {
        lock (sync)
        {
            frames++;
            // A frame counts as rejected only when the caller reports exactly zero selected lines.
            if (selectedLines == 0) rejected++;
            raw = Math.Clamp(rawRegions, 0, 64);
            // Clamp order matters: selected is assigned before known, so known can never exceed
            // the stored selected count. For example, selectedLines 3 and progressLines 5 store
            // selected 2 and known 2.
            selected = Math.Clamp(selectedLines, 0, 2);
            known = Math.Clamp(progressLines, 0, selected);
            flow = direction;
            method = mode;
            isolation = Allowed.Contains(failure) ? failure : "Unavailable";
        }
    }

    public void ObserveIsolation(string reason, bool attempted = true)
    {
        lock (sync)
        {
            lastProbeReason = Allowed.Contains(reason) ? reason : "Unavailable";
            // With attempted false the reason is still updated, but the request count stays the
            // same.
            if (attempted) probeRequests++;
        }
    }

    /// <summary>
    /// Starts a new source sequence without discarding the distinct fields that
    /// prove window requests were actually attempted. Keeping NotAttempted
    /// private and explicit avoids a new source clearing evidence meant for
    /// transport-success release reporting.
    /// </summary>
    public void ResetProbeSource()
    {
        lock (sync) lastProbeReason = "NotAttempted";
    }

    public LyricAnalysisSnapshot Snapshot()
    {
        // Reading every field under the same lock keeps the snapshot consistent with whole Observe
        // and ObserveIsolation calls.
        lock (sync) return new(
            frames, rejected, raw, selected, known, flow, method, isolation,
            lastProbeReason, probeRequests);
    }
}
