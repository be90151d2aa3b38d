/*
 * Counts connections, frames, bytes and failures of the overlay output under one lock, and turns a
 * snapshot of those counts into a status line. Callers report events through Connected,
 * Disconnected, Sent and Fault. They should pass one clock to Sent, Snapshot and Describe, because
 * frame age is the difference between those values and Describe reads that difference as
 * milliseconds.
 */
namespace QuaveRel.Core;

public sealed record NativeOutputSnapshot(
    string Transport,
    long Connections,
    long Frames,
    long Bytes,
    long Failures,
    int ActiveStreams,
    long? LastFrameAgeMs,
    bool LastVisible,
    string LastFailure)
{
    public static readonly NativeOutputSnapshot Empty = new("NativeNamedPipeBGRA", 0, 0, 0, 0, 0, null, false, "");
}

public sealed class NativeOutputDiagnostics
{
    private readonly object sync = new();
    private long connections;
    private long frames;
    private long bytes;
    private long failures;
    private int active;
    private long? frameAt;
    private bool visible;
    private string failure = "";

    public void Connected()
    {
        lock (sync)
        {
            connections += 1;
            active += 1;
        }
    }

    public void Disconnected()
    {
        lock (sync)
        {
            // Clamped so that an extra disconnect can never push the active count below zero.
            active = System.Math.Max(0, active - 1);
        }
    }

    public void Sent(int byteCount, bool shown, long now)
    {
        lock (sync)
        {
            frames += 1;
            bytes += byteCount;
            frameAt = now;
            visible = shown;
            // A successful frame clears the last failure reason.
            failure = "";
        }
    }

    public void Fault(string stage)
    {
        lock (sync)
        {
            failures += 1;
            // Only "pipe" and "render" are kept as given; any other stage is recorded as
            // "unknown".
            failure = stage is "pipe" or "render" ? stage : "unknown";
        }
    }

    public NativeOutputSnapshot Snapshot(long now)
    {
        lock (sync)
        {
            return new NativeOutputSnapshot(
                "NativeNamedPipeBGRA",
                connections,
                frames,
                bytes,
                failures,
                active,
                frameAt is null ? null : System.Math.Max(0, now - frameAt.Value),
                visible,
                failure);
        }
    }

    public string Describe(long now)
    {
        var value = Snapshot(now);
        if (value.ActiveStreams == 0)
        {
            return "OBS：等待歌词来源连接";
        }
        // With no frame yet, or a frame older than 2000 ms, the output is reported as waiting even
        // while a stream is connected.
        if (value.LastFrameAgeMs is null or > 2000)
        {
            return "OBS：已连接，等待原生透明画面";
        }
        return value.LastVisible
            ? "OBS：已发送透明歌词画面"
            : "OBS：已连接，等待当前歌词";
    }
}
