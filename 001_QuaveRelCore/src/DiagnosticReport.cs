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
using QuaveRel.Core.Chromium;
using QuaveRel.Core.Lyrics;
using QuaveRel.Core.Session;
using QuaveRel.Core.Telemetry;

namespace QuaveRel.Core;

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
    public BridgeDiagnosticSnapshot Bridge { get; init; } = new();
    public EditorDiagnosticSnapshot Editor { get; init; } = new();
    public LyricAnalysisSnapshot Analysis { get; init; } = new();
    public NativeOutputSnapshot NativeOutput { get; init; } = new();
    public WindowDiscoveryDiagnostic WindowDiscovery { get; init; } = new();
    public ComputerDiagnostic Computer { get; init; } = new();
    public RuntimePerformanceSample Performance { get; init; } = new();
    public SessionLogSnapshot Session { get; init; } = new();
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
