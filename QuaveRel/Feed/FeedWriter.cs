/*
 * Turns overlay data into newline-delimited JSON objects written to a single stream. Every public
 * writer funnels through Line, which builds the whole object in memory under one lock and then
 * writes and flushes it. State builds two bodies: a comparison body with a coarser position, used
 * to drop repeats, and an exact body that is actually sent. Repeats are dropped only within one
 * second, so an unchanged state still goes out about once a second. GiftStatus drops consecutive
 * duplicate status pairs, and GiftSwitch holds a process-wide volatile on/off flag for gifts that
 * starts on.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using QuaveRel.Core;

namespace QuaveRel.Feed;

/// One tick's worth of what the consumer should show.
public sealed record FeedState(string Player, bool Visible, string Status,
    string Message, long Revision, IReadOnlyList<LyricLine> Lines,
    SongInfo? Song, MediaTimeline? Timeline, bool? Playing = null);

public static class GiftSwitch { public static volatile bool Enabled = true; }

/// NDJSON so the consumer never sees a half-written object.
public sealed class FeedWriter(Stream output)
{
    /// <summary>
    /// Counts completed lines; it is incremented inside Line's lock only after the write and flush
    /// succeed.
    /// </summary>
    public long Written { get; private set; }
    private readonly object sync = new();
    /// <summary>
    /// Body always returns at least an object, so this empty start never matches and the first
    /// State call always writes.
    /// </summary>
    private string last = "";
    private long lastWrite = -100_000;

    public void Hello(string mode) => Line(w =>
    {
        w.WriteString("t", "hello");
        w.WriteNumber("v", 1);
        // ToString(3) gives major.minor.build, and a missing assembly version falls back to
        // "0.0.0".
        w.WriteString("version",
            typeof(FeedWriter).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
        w.WriteString("mode", mode);
        w.WriteStartArray("players");
        foreach (var p in PlayerProfiles.All) w.WriteStringValue(p.Id);
        w.WriteEndArray();
        w.WriteStartArray("songTitles");
        foreach (var t in SongTitles.Implemented) w.WriteStringValue(t);
        w.WriteEndArray();
    });

    public bool State(FeedState state, long nowMs)
    {
        // The comparison body buckets the position to 250ms; the sent
        // body carries the exact clock. Within 1s an unchanged comparison
        // body is not written again.
        var comparison = Body(state, exact: false);
        // Both bodies are built before the repeat check, so the exact one is ready whether or not
        // it gets sent.
        var sendBody = Body(state);
        // A matching comparison body is skipped only while under 1000ms have passed since the last
        // write, so an unchanged state is re-sent as a keepalive.
        if (comparison == last && nowMs - lastWrite < 1000) return false;
        last = comparison;
        lastWrite = nowMs;
        Line(w =>
        {
            w.WriteString("t", "state");
            w.WriteNumber("at", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // The body is parsed back so its properties are copied after "t" and "at" into one
            // flat object rather than nested.
            using var doc = JsonDocument.Parse(sendBody);
            foreach (var p in doc.RootElement.EnumerateObject()) p.WriteTo(w);
        });
        return true;
    }

    public void Gift(GiftEvent e) => Line(w =>
    {
        w.WriteString("t", "gift");
        w.WriteNumber("at", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        w.WriteNumber("seq", e.Seq);
        w.WriteString("user", e.User);
        w.WriteString("giftName", e.GiftName);
        if (e.GiftId is { } id) w.WriteNumber("giftId", id);
        w.WriteNumber("count", e.Count);
        w.WriteNumber("total", e.Total);
        w.WriteString("combo", e.Combo);
        w.WriteBoolean("repeat", e.Repeat);
    });

    /// Connection-health feed for the gifts wire. Level-triggered:
    /// writes only on a real change, so a glitching socket cannot flood the
    /// consumer.
    private string lastGiftStatus = "";
    /// The lock keeps the compare-and-assign atomic.
    public bool GiftStatus(string state, string message)
    {
        lock (sync)
        {
            // The key joins both fields, so a change in either one counts as a change.
            var key = state + "\n" + message;
            if (key == lastGiftStatus) return false;
            lastGiftStatus = key;
        }
        // Line takes the same lock itself, so it is called only after the check's lock has been
        // released.
        Line(w => { w.WriteString("t", "gifts"); w.WriteString("state", state); w.WriteString("message", message); });
        return true;
    }

    public void Level(double? v, string? src) => Line(w =>
    {
        w.WriteString("t", "level");
        // Null, NaN and infinity become JSON null; other values are clamped to 0..1 and rounded to
        // two places, so 0.456 becomes 0.46 and 1.37 becomes 1.
        if (v is { } x && double.IsFinite(x)) w.WriteNumber("v", Math.Round(Math.Clamp(x, 0, 1), 2));
        else w.WriteNull("v");
        // src is written whenever v is non-null, even if v was not finite and was written as null.
        if (v is not null && src is not null) w.WriteString("src", src);
    });

    public static string Body(FeedState s, bool exact = true)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
        { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteNumber("rev", s.Revision);
            w.WriteString("player", s.Player);
            w.WriteBoolean("visible", s.Visible);
            w.WriteString("status", s.Status);
            w.WriteString("message", s.Message);
            w.WriteStartArray("lines");
            foreach (var l in s.Lines)
            {
                w.WriteStartObject();
                w.WriteString("text", l.Text);
                // Progress is clamped and rounded to three places, so 0.12345 becomes 0.123.
                if (l.Progress is { } p) w.WriteNumber("progress", Math.Round(Math.Clamp(p, 0, 1), 3));
                else w.WriteNull("progress");
                w.WriteBoolean("active", l.Active);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            if (s.Song is null) w.WriteNull("song");
            else { w.WriteStartObject("song"); w.WriteString("title", s.Song.Title); w.WriteString("artist", s.Song.Artist); w.WriteString("source", s.Song.Source); if (s.Song.Thumb is not null) w.WriteString("thumb", s.Song.Thumb); w.WriteEndObject(); }
            if (s.Timeline is null) w.WriteNull("timeline");
            else
            {
                w.WriteStartObject("timeline");
                // For the comparison body the position is floored to a 250ms step; with integer
                // division 1,730 becomes 1,500.
                w.WriteNumber("positionMs", exact ? s.Timeline.PositionMs : s.Timeline.PositionMs / 250 * 250);
                w.WriteNumber("durationMs", s.Timeline.DurationMs);
                w.WriteBoolean("playing", s.Timeline.Playing);
                w.WriteEndObject();
            }
            // Without a timeline, a bare play/pause bit is still emitted.
            if (s.Timeline is null && s.Playing is { } pl) w.WriteBoolean("playing", pl);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private void Line(Action<Utf8JsonWriter> body)
    {
        lock (sync)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();
                body(w);
                w.WriteEndObject();
            }
            ms.WriteByte((byte)'\n');
            // GetBuffer avoids a copy, and the length bounds the write to the bytes actually used,
            // because the buffer can be larger.
            output.Write(ms.GetBuffer(), 0, (int)ms.Length);
            output.Flush();
            // Only a whole line, including its newline, is written per Write call under the lock,
            // so concurrent callers never interleave partial objects.
            Written++;
        }
    }
}
