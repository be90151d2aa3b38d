/*
 * Records session events into a bounded in-memory queue and, when a directory is given, hands them
 * through a bounded channel to one background loop that appends JSON lines to size-limited files.
 * Record filters settings and numbers, collapses repeated errors and assigns sequence numbers
 * under one lock, so queue order matches sequence order. FlushAsync puts a marker into the same
 * channel and waits for the loop to reach it. Snapshot merges entries read from the newest files
 * with the in-memory queue, keyed by session and sequence. DisposeAsync records a last entry,
 * completes the channel and waits briefly for the loop to drain.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace QuaveRel.Core;

/// <summary>
/// Counters are read at snapshot time; Truncated is set when more entries exist than the history
/// limit allows.
/// </summary>
public sealed record SessionLogSnapshot(string SessionId, string StorageState, long WrittenEntries, long DroppedEntries, long ReadFailures, bool Truncated, LogError? StorageError, IReadOnlyList<SessionLogEntry> Entries, long SuppressedRepeatedErrors = 0)
{
    public static readonly SessionLogSnapshot Empty = new("", "memory_only", 0, 0, 0, false, null, []);
}

public sealed class SessionJournal : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Holds either an entry to write or, with a null Entry, only a completion that the writer loop
    /// signals as a flush marker.
    /// </summary>
    private sealed record Pending(SessionLogEntry? Entry, TaskCompletionSource<bool>? Flush = null);
    private readonly Channel<Pending>? queue; private readonly Task? writer; private readonly string? directory, version; private readonly int fileLimit, fileBytes, historyLimit;
    private readonly object sync = new();
    private readonly Queue<SessionLogEntry> memory = new();
    private readonly Dictionary<LogArea, (string Signature, long At)> recentErrors = [];
    /// <summary>
    /// Monotonic milliseconds, so elapsed times in entries are unaffected by clock changes.
    /// </summary>
    private readonly long started = Environment.TickCount64;
    /// <summary>
    /// Shared by every file this instance writes, so file names group by session and sort by start
    /// time.
    /// </summary>
    private readonly string stamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffff");
    private long sequence, written, dropped, suppressed;
    private volatile bool disposed;
    /// <summary>
    /// Moves through memory_only or starting, then healthy, degraded and stopped as the writer loop
    /// reports.
    /// </summary>
    private volatile string storage = "memory_only";
    private LogError? storageError;
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
    public SessionJournal(string? directory, string? applicationVersion, int maxFileBytes = 2 * 1024 * 1024, int maxFiles = 8, int maxHistory = 800)
    {
        // Limits are clamped, so maxFiles 20 becomes 8 and maxFileBytes 1000 becomes 4096.
        this.directory = directory; version = applicationVersion; fileBytes = Math.Clamp(maxFileBytes, 4096, 2 * 1024 * 1024); fileLimit = Math.Clamp(maxFiles, 2, 8); historyLimit = Math.Clamp(maxHistory, 32, 800);
        // TryWrite on a full channel returns false rather than waiting, so Record never blocks and
        // drops instead.
        if (directory is not null) { queue = Channel.CreateBounded<Pending>(new BoundedChannelOptions(256) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait }); storage = "starting"; writer = Task.Run(WriteLoop); }
        Record(LogAction.SessionStarted, LogArea.Application);
    }
    public void Record(LogAction action, LogArea area, IReadOnlyDictionary<LogSetting, string>? settings = null, double? number = null, Exception? error = null, PipelineLogSample? sample = null, ComputerDiagnostic? computer = null)
    {
        if (disposed || !Enum.IsDefined(action) || !Enum.IsDefined(area)) return;
        // Pairs failing Allowed are removed; a null settings map stays null.
        var safe = settings?.Where(p => Allowed(p.Key, p.Value)).ToDictionary(p => p.Key, p => p.Value);
        if (sample is not null) sample = sample with { Style = sample.Style.Where(p => Allowed(p.Key, p.Value)).ToDictionary(p => p.Key, p => p.Value) };
        // A NaN, infinite or out-of-range number is cleared, but the entry is still recorded.
        if (number is { } n && !(double.IsFinite(n) && Math.Abs(n) <= 1_000_000)) number = null;
        lock (sync)
        {
            if (disposed) return;
            var now = Environment.TickCount64;
            if (error is not null)
            {
                var signature = error.GetType().FullName + ":" + error.HResult;
                // Same exception type and HResult in the same area within 1000 ms is counted and
                // skipped; the stored time is not refreshed, so errors at 0, 400 and 1200 ms
                // record the first and third.
                if (recentErrors.TryGetValue(area, out var previous) && previous.Signature == signature && now - previous.At < 1000) { suppressed++; return; }
                recentErrors[area] = (signature, now);
            }
            var entry = new SessionLogEntry(SessionId, ++sequence, DateTimeOffset.UtcNow.ToString("O"), Math.Max(0, now - started), action, area, safe, number, error is null ? null : LogError.From(error), sample, computer, version);
            if (memory.Count >= historyLimit) memory.Dequeue();
            memory.Enqueue(entry);
            // Enqueued inside the lock so the file order follows the sequence numbers.
            if (queue is not null && !queue.Writer.TryWrite(new Pending(entry))) Interlocked.Increment(ref dropped);
        }
    }
    static bool Allowed(LogSetting setting, string value)
    {
        // Values over 32 characters, null values and undefined settings are always rejected.
        if (!Enum.IsDefined(setting) || value is null || value.Length > 32) return false;
        if (setting is LogSetting.Color or LogSetting.ProgressColor or LogSetting.BackgroundColor) return ColorMath.TryParseHex(value, out _);
        // Only the exact strings produced by Boolean.ToString pass.
        if (setting is LogSetting.Shadow or LogSetting.Smart) return value is "True" or "False";
        string? values = setting switch
        {
            LogSetting.Font => "liu long wenkai hand ma xiaowei kuaile huangyou sans serif",
            LogSetting.Motion => "float fade blur wipe slide pop",
            LogSetting.Align => "left center right",
            LogSetting.StrokeTone => "ink dark",
            LogSetting.Layout => "auto single double vertical bubble",
            LogSetting.ProgressMode => "off color glow both",
            LogSetting.Background => "none glass aurora mesh halo starlight ribbon vinyl film paper track",
            LogSetting.SceneMode => "none poem collage light flow scatter stairs article orbit dialog tilt corridor gallery clock quiet",
            LogSetting.SceneAtmosphere => "mist aurora halo silk paper image",
            LogSetting.BackgroundScope => "local full",
            LogSetting.Player => "auto kugou netease qqmusic kuwo qishui",
            LogSetting.Scene => "checker stage light warm",
            _ => null
        };
        // Listed settings need an exact, case-sensitive word; any other defined setting needs a
        // finite invariant-culture number within one million, so "0.75" passes and "1e7" or "NaN"
        // fail.
        return values is not null ? values.Split(' ').Contains(value, StringComparer.Ordinal) : double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) && Math.Abs(number) <= 1_000_000;
    }
    public async Task FlushAsync(CancellationToken token = default)
    {
        if (queue is null || disposed) return;
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Waiting on the completion means every item queued before the marker has been handled; a
        // channel closed by disposal ends the wait quietly.
        try { await queue.Writer.WriteAsync(new Pending(null, completion), token).ConfigureAwait(false); await completion.Task.WaitAsync(token).ConfigureAwait(false); }
        catch (ChannelClosedException) { }
    }
    async Task WriteLoop()
    {
        // currentMonth starts as a non-string, so the first entry always opens a file.
        StreamWriter? current = null; long currentBytes = 0; int nextPart = 0; object currentMonth = DateTime.MinValue;
        try
        {
            await foreach (var pending in queue!.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                var item = pending.Entry;
                try
                {
                    if (item is not null)
                    {
                        Directory.CreateDirectory(directory!);
                        // The prefix is the first eight characters of the round-trip timestamp,
                        // that is year, month and a trailing dash; a new prefix restarts part
                        // numbering.
                        var month = item.AtUtc[..Math.Min(8, item.AtUtc.Length)];
                        if (current is null || !Equals(currentMonth, month))
                        {
                            await (current?.DisposeAsync() ?? ValueTask.CompletedTask).ConfigureAwait(false); current = null;
                            if (!Equals(currentMonth, month)) { currentMonth = month; nextPart = 0; }
                            currentBytes = 0;
                            current = new StreamWriter(Path.Combine(directory!, $"session-{stamp}-{month}-{nextPart:000}.jsonl"), new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.Read, Options = FileOptions.SequentialScan }) { NewLine = "\n", AutoFlush = false };
                            // Trimming runs after the new file exists, so it counts towards the
                            // kept files.
                            TrimFiles();
                        }
                        var line = JsonSerializer.Serialize(item, Json); currentBytes += Encoding.UTF8.GetByteCount(line) + 1;
                        await current.WriteLineAsync(line).ConfigureAwait(false); storage = "healthy"; Interlocked.Increment(ref written);
                        // The limit is checked after writing, so a file may exceed fileBytes by
                        // one line before the next part opens.
                        if (currentBytes >= fileBytes) { await current.DisposeAsync().ConfigureAwait(false); current = null; nextPart++; }
                    }
                }
                // A fault entry that fails in turn is dropped without recording another one.
                catch (IOException error) { Interlocked.Increment(ref dropped); storage = "degraded"; storageError = LogError.From(error); if (item?.Action != LogAction.Fault) Record(LogAction.Fault, LogArea.Application, null, number: nextPart, error: error); }
                catch (UnauthorizedAccessException error) { Interlocked.Increment(ref dropped); storage = "degraded"; storageError = LogError.From(error); if (item?.Action != LogAction.Fault) Record(LogAction.Fault, LogArea.Application, null, number: nextPart, error: error); }
                finally { pending.Flush?.TrySetResult(true); }
            }
        }
        finally { await (current?.DisposeAsync() ?? ValueTask.CompletedTask).ConfigureAwait(false); storage = "stopped"; }
    }
    void TrimFiles()
    {
        var ordered = new DirectoryInfo(directory!).GetFiles("session-*.jsonl").OrderByDescending(f => f.Name, StringComparer.Ordinal).ToArray();
        // Deletes everything beyond the newest fileLimit names, plus kept files last written more
        // than seven days ago; deletion failures are ignored.
        foreach (var stale in ordered.Skip(fileLimit).Concat(ordered.Take(fileLimit).Where(f => f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7))).DistinctBy(f => f.FullName))
            try { stale.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    public SessionLogSnapshot Snapshot()
    {
        var all = new Dictionary<(string, long), SessionLogEntry>(); long failures = 0; bool truncated = false;
        if (directory is not null)
            try
            {
                // Only the newest fileLimit files are read, matching what trimming keeps.
                foreach (var file in Directory.EnumerateFiles(directory, "session-*.jsonl").OrderBy(f => f, StringComparer.Ordinal).TakeLast(fileLimit))
                    try
                    {
                        // Skips any file bigger than the write limit plus 128 KiB and counts it as
                        // a failure.
                        if (new FileInfo(file).Length > fileBytes + 128 * 1024) { failures++; continue; }
                        // Sharing read, write and delete lets the writer and trimming continue
                        // while a file is read.
                        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                        while (reader.ReadLine() is { } line)
                            try { if (JsonSerializer.Deserialize<SessionLogEntry>(line, Json) is { } entry) all[(entry.SessionId, entry.Sequence)] = entry; }
                            catch (JsonException) { failures++; }
                    }
                    catch (IOException) { failures++; } catch (UnauthorizedAccessException) { failures++; }
            }
            catch (DirectoryNotFoundException) { } catch (IOException) { failures++; } catch (UnauthorizedAccessException) { failures++; }
        SessionLogEntry[] snapshot; LogError? error; string state;
        lock (sync) { snapshot = memory.ToArray(); error = storageError; state = storage; }
        // In-memory entries replace disk copies with the same session and sequence, so each entry
        // appears once.
        foreach (var entry in snapshot) all[(entry.SessionId, entry.Sequence)] = entry;
        // Round-trip UTC stamps sort chronologically as ordinal strings; sequence breaks ties.
        var ordered = all.Values.OrderBy(e => e.AtUtc, StringComparer.Ordinal).ThenBy(e => e.Sequence).ToArray(); truncated = ordered.Length > historyLimit || sequence > historyLimit;
        return new(SessionId, state, Interlocked.Read(ref written), Interlocked.Read(ref dropped), failures, truncated, error, ordered.TakeLast(historyLimit).ToArray(), Interlocked.Read(ref suppressed));
    }
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        // SessionEnded is recorded before disposed is set so it still reaches the queue;
        // completing the writer lets the loop drain what remains.
        Record(LogAction.SessionEnded, LogArea.Application); disposed = true; queue?.Writer.TryComplete();
        // The wait is capped at two seconds; on timeout the loop keeps running on its own, and a loop
        // that failed ends disposal quietly.
        if (writer is not null) await writer.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
    }
}
