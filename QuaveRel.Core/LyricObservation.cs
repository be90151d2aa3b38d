/*
 * Immutable records describe player profiles, scored candidate windows and captured lyrics, where
 * each observation may nest a presentation of positioned lines.
 */
namespace QuaveRel.Core;

public record PlayerProfile(string Id, string Name, string[] Processes, string[] Products);

public record WindowCandidate(WindowSnapshot Window, PlayerProfile Profile, int Score);

/// <summary>
/// Stores edges, not a size, so the width is Right minus Left.
/// </summary>
public sealed record LyricTextBox(double Left, double Top, double Right, double Bottom);

public sealed record LyricLine(
    string Text,
    LyricTextBox Bounds,
    double? Progress = null,
    bool Active = false);

public sealed record LyricPresentation(
    LyricFlow Flow,
    IReadOnlyList<LyricLine> Lines,
    long ObservedAtMs = 0);

/// <summary>
/// Presentation defaults to null, so an observation can hold Text without any line layout.
/// </summary>
public record LyricObservation(
    string SourceId,
    string Player,
    string Text,
    double Confidence,
    ExtractionKind Kind,
    LyricPresentation? Presentation = null);
