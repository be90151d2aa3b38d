/*
 * Builds a snapshot record whose property initializers fill the schema version, UTC timestamp and
 * platform flag when each instance is constructed, then writes it to disk. The writer serializes
 * the whole report to bytes, writes them to a uniquely named sibling temporary file and renames
 * that file onto the target path. A separate record pairs a local check target with its HTTP
 * status and error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace QuaveRel.Core;

/// <summary>
/// The version of the report layout; it changes only when fields are renamed or removed.
/// </summary>
public static class DiagnosticSchemaVersion
{
    public const int Current = 1;
}

public sealed record DiagnosticReport
{
    public int SchemaVersion { get; init; } = DiagnosticSchemaVersion.Current;
    public bool DiagnosticOnly { get; init; } = true;
    /// <summary>
    /// The "O" round-trip format keeps the UTC offset and fractional seconds, and the value is
    /// taken at construction rather than at write time.
    /// </summary>
    public string GeneratedAtUtc { get; init; } = DateTimeOffset.UtcNow.ToString("O");
    public string ApplicationVersion { get; init; } = "";
    public bool GeneratedOnWindows { get; init; } = OperatingSystem.IsWindows();
    public string OSVersion { get; init; } = "";
    public string ProcessArchitecture { get; init; } = "";
    public string RuntimeVersion { get; init; } = "";
    public string GraphicsCaptureSupport { get; init; } = "unknown";
    public long HelperWorkingSetBytes { get; init; }
    public double HelperProcessorMs { get; init; }
    public string ObsVersion { get; init; } = "unknown";
    public IReadOnlyList<PlayerVersionDiagnostic> Players { get; init; } = [];
    public IReadOnlyList<ResourceDiagnostic> Resources { get; init; } = [];
    public CaptureDiagnosticSnapshot Capture { get; init; } = new();
    public string CaptureStatus { get; init; } = "searching";
    public BridgeDiagnosticSnapshot Bridge { get; init; } = BridgeDiagnosticSnapshot.Empty;
    public EditorDiagnosticSnapshot Editor { get; init; } = EditorDiagnosticSnapshot.Empty;
    public LyricAnalysisSnapshot Analysis { get; init; } = LyricAnalysisSnapshot.Empty;
    public NativeOutputSnapshot NativeOutput { get; init; } = NativeOutputSnapshot.Empty;
    public WindowDiscoveryDiagnostic WindowDiscovery { get; init; } = WindowDiscoveryDiagnostic.Empty;
    public ComputerDiagnostic Computer { get; init; } = ComputerDiagnostic.Empty;
    public RuntimePerformanceSample Performance { get; init; } = RuntimePerformanceSample.Empty;
    public SessionLogSnapshot Session { get; init; } = SessionLogSnapshot.Empty;
}

public static class DiagnosticFile
{
    public static async Task WriteNewAsync(string path, DiagnosticReport report, CancellationToken token = default)
    {
        JsonSerializerOptions options = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };
        // Serializing before any disk access means a serialization failure leaves no file behind.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(report, options);
        // A GUID in "N" form gives 32 hex digits without hyphens, so concurrent writers to the
        // same path get distinct temporary names.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            token.ThrowIfCancellationRequested();
            await using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 4096, useAsync: true))
            {
                await stream.WriteAsync(bytes, token);
                await stream.FlushAsync(token);
            }
            token.ThrowIfCancellationRequested();
            // With overwrite false the move throws if the target already exists, so an existing
            // report stays untouched.
            File.Move(temporary, path, overwrite: false);
        }
        finally
        {
            // After a successful move the temporary file is gone. On cancellation or failure it is
            // deleted, and delete errors are swallowed so the original exception still propagates.
            if (File.Exists(temporary))
            {
                try
                {
                    File.Delete(temporary);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}

public sealed record LocalCheckResult(LocalCheckTarget Target, int HttpStatus, LocalCheckError Error);
