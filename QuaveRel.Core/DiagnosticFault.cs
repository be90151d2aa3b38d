/*
 * Immutable records carry diagnostic snapshots between components and compare by value, not by
 * reference.
 */
namespace QuaveRel.Core;

public sealed record TargetWindowDiagnostic(string Player, string ClassName, int Width, int Height, int Dpi, bool Layered, bool LyricMarker, bool Candidate, bool Audible);
/// <summary>
/// Callers may omit Operation, which then defaults to NativeOperation.None.
/// </summary>
public sealed record DiagnosticFault(DiagnosticStage Stage, string ExceptionType, string HResult, long UptimeMs, NativeOperation Operation = NativeOperation.None);
public sealed record TimingSummary(long Count, double AverageMs, double LastMs, double MaxMs);
