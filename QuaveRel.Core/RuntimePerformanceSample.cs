/*
 * Holds immutable performance snapshots: RuntimePerformanceSample nests render, UI and optional
 * preview timing records beside output rate, stream count and helper process usage.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaveRel.Core;

public sealed record RenderTimingDiagnostic(
    long Frames,
    double AverageMs,
    double P95Ms,
    double MaxMs,
    double LastQueueMs,
    int Width,
    int Height,
    bool Animating,
    long CacheHits
);

public sealed record UiTimingDiagnostic(
    long Samples,
    double P95DelayMs,
    double MaxDelayMs,
    long DelaysOver100Ms
);

/// <summary>
/// ExpectsHoverFrames defaults to false when omitted.
/// </summary>
public sealed record PreviewTimingDiagnostic(
    long Renders,
    double P95RenderMs,
    long AppliedFrames,
    long DraftFrames,
    long HoverFrames,
    bool HoverActive,
    long? LastHoverFrameAgeMs,
    bool ExpectsHoverFrames = false
);

/// <summary>
/// Preview and SampledAtUtc default to null, so a sample needs only render and UI timings.
/// </summary>
public sealed record RuntimePerformanceSample(
    double IntervalSeconds,
    double NativeOutputFps,
    int ActiveStreams,
    double HelperCpuPercent,
    long HelperWorkingSetBytes,
    RenderTimingDiagnostic Render,
    UiTimingDiagnostic UI,
    PreviewTimingDiagnostic? Preview = null,
    string? SampledAtUtc = null
)
{
    public static readonly RuntimePerformanceSample Empty = new(0, 0, 0, 0, 0,
        new RenderTimingDiagnostic(0, 0, 0, 0, 0, 0, 0, false, 0), new UiTimingDiagnostic(0, 0, 0, 0));
}
