/*
 * Defines structured session log records. LogError.From reduces an exception to its type name, its
 * HResult as eight hex digits, and at most six method names taken from stack frames whose
 * declaring type is in a QuaveRel namespace.
 */
using System.Reflection;

namespace QuaveRel.Core;

public sealed record LogError(
  string Type,
  string HResult,
  IReadOnlyList<string> Calls
) {
  public static LogError From(Exception error) => new(
    error.GetType().Name,
    "0x" + error.HResult.ToString("X8"),
    new System.Diagnostics.StackTrace(error)
      .GetFrames()
      .Select(f => f.GetMethod())
      .Where(m => m?.DeclaringType?.Namespace?.StartsWith(
        "QuaveRel",
        StringComparison.Ordinal
      ) == true)
      .Take(6)
      .Select(m => m!.DeclaringType!.Name + "." + m.Name)
      .ToArray()
  );
}
public sealed record SessionLogEntry(
  string SessionId,
  long Sequence,
  string AtUtc,
  long ElapsedMs,
  LogAction Action,
  LogArea Area,
  IReadOnlyDictionary<LogSetting, string>? Settings = null,
  double? Number = null,
  LogError? Error = null,
  PipelineLogSample? Sample = null,
  ComputerDiagnostic? Computer = null,
  string? ApplicationVersion = null
);
public sealed record PipelineLogSample(
  RuntimePerformanceSample Performance,
  CaptureDiagnosticSnapshot Capture,
  NativeOutputSnapshot NativeOutput,
  LyricAnalysisSnapshot Analysis,
  IReadOnlyDictionary<LogSetting, string> Style
);
