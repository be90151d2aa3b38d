/*
 * Writes one indented JSON object describing what the tool can see of playing media, for
 * troubleshooting. When options ask for it, the code first sends transport commands to matching
 * system media sessions and logs each result. It then lists every session with its track fields, a
 * cover fingerprint, status and timeline. Next come the player windows, the per-process audio
 * peaks, and the song inferred from window titles. Each section sits in its own array or property,
 * so a failure in one section still leaves well-formed JSON.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Encodings.Web;
using Windows.Media.Control;
using QuaveRel.Core;
using QuaveRel.Windows;

namespace QuaveRel.Feed;

/// 诊断模式：自检三种音源的取证链。
public static class Diagnose
{
    public static async Task Run(Stream output, IReadOnlyDictionary<string, string>? options = null)
    {
        using var writer = new Utf8JsonWriter(output, new JsonWriterOptions
        {
            Indented = true,
            Encoder  = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });

        writer.WriteStartObject();

        writer.WriteStartArray("mediaSessions");
        // Any exception here stops the remaining sessions and adds a single error object in their
        // place, and the array is still closed below.
        try {
            var manager = await MediaSessionReader.Manager();
            foreach (var action in new[] { "--play", "--pause", "--next", "--prev" })
            {
                // An action runs only when its key is present with a non-empty player name, e.g.
                // {"--next":"X"} skips to the next track on every session whose player is X.
                if (options is null || !options.TryGetValue(action, out var target) || target.Length == 0) continue;
                foreach (var s in manager.GetSessions())
                {
                    // Action results are written into the same mediaSessions array, ahead of the
                    // session entries.
                    if (MediaSessionReader.PlayerOf(s.SourceAppUserModelId) != target) continue;
                    var ok = action switch
                    {
                        "--play"  => await s.TryPlayAsync().AsTask(),
                        "--pause" => await s.TryPauseAsync().AsTask(),
                        "--next"  => await s.TrySkipNextAsync().AsTask(),
                        _         => await s.TrySkipPreviousAsync().AsTask()
                    };
                    writer.WriteStartObject();
                    writer.WriteString("action", $"{action}={target}");
                    writer.WriteBoolean("ok", ok);
                    writer.WriteEndObject();
                }
                // The two-second wait gives players time to react before the sessions are read. It
                // runs for each requested action even when no session matched.
                await Task.Delay(2000);
            }

            foreach (var s in manager.GetSessions())
            {
                writer.WriteStartObject();
                writer.WriteString("app", s.SourceAppUserModelId);
                writer.WriteString("player", MediaSessionReader.PlayerOf(s.SourceAppUserModelId));
                // The per-session try blocks keep one session's failure from dropping the other
                // fields or the sessions after it.
                try
                {
                    var p = await s.TryGetMediaPropertiesAsync().AsTask();
                    // A null property set writes JSON null for all three fields.
                    writer.WriteString("title",  p?.Title);
                    writer.WriteString("artist", p?.Artist);
                    writer.WriteString("album",  p?.AlbumTitle);
                }
                catch (Exception ex) { writer.WriteString("propsError", ex.GetType().Name); }

                try
                {
                    var props = await s.TryGetMediaPropertiesAsync().AsTask();

                    if (props?.Thumbnail is { } thumb)
                    {
                        using var stream = await thumb.OpenReadAsync().AsTask();
                        writer.WriteNumber("thumbBytes", (long)stream.Size);
                        writer.WriteString("thumbType", stream.ContentType);

                        var size = stream.Size;
                        // Only covers of 1 to 524288 bytes (1 << 19) are hashed. Larger or empty
                        // ones still report their size and type.
                        if (size is > 0 and <= ((ulong)1 << 19))
                        {
                            using var reader = new global::Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0));
                            await reader.LoadAsync((uint)size);
                            var bytes = new byte[size];
                            reader.ReadBytes(bytes);
                            // Twelve hex characters are the first 6 bytes of the SHA-256, which is
                            // enough to tell covers apart across runs.
                            writer.WriteString("thumbSha",
                                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..12]);
                        }
                    }
                    else writer.WriteNumber("thumbBytes", 0);
                }
                catch (Exception ex) { writer.WriteString("thumbError", ex.GetType().Name); }

                var pb = s.GetPlaybackInfo();
                // When the playback info is null, the status is written as JSON null.
                writer.WriteString("status", pb?.PlaybackStatus.ToString());
                var tl = s.GetTimelineProperties();
                if (tl is not null)
                {
                    writer.WriteNumber("positionMs", (long)tl.Position.TotalMilliseconds);
                    writer.WriteNumber("endMs",      (long)tl.EndTime.TotalMilliseconds);
                    // The round-trip "o" format keeps the offset, so the update time can be
                    // compared with positionMs.
                    writer.WriteString("updated",    tl.LastUpdatedTime.ToString("o"));
                }
                writer.WriteEndObject();
            }
        }
        catch (Exception ex)
        {
            // A failure inside a session's object closes that object first, so the error object
            // lands in the array.
            while (writer.CurrentDepth > 2) writer.WriteEndObject();
            writer.WriteStartObject(); writer.WriteString("error", $"{ex.GetType().Name}: {ex.Message}"); writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteStartArray("playerWindows");
        IReadOnlyList<WindowSnapshot> windows = [];
        try
        {
            windows = PlayerWindows.All();
            foreach (var s in windows)
            {
                writer.WriteStartObject();
                writer.WriteString("process", s.Process);
                writer.WriteString("class",   s.ClassName);
                writer.WriteString("title",   s.Title);
                writer.WriteBoolean("visible", s.Visible);
                writer.WriteEndObject();
            }
        }
        catch (Exception ex) { writer.WriteStartObject(); writer.WriteString("error", ex.GetType().Name); writer.WriteEndObject(); }
        writer.WriteEndArray();

        writer.WriteStartArray("audio");
        try
        {
            foreach (var level in AudioSessionProbe.Read().Levels)
            {
                string name = "";
                // The process may have exited or be inaccessible, and the name then stays empty
                // rather than failing the entry.
                try { using var p = System.Diagnostics.Process.GetProcessById(level.ProcessId); name = p.ProcessName; } catch { }
                writer.WriteStartObject();
                writer.WriteNumber("pid",     level.ProcessId);
                writer.WriteString("process", name);
                writer.WriteBoolean("active", level.Active);
                // The peak is rounded to three decimals to keep the output short.
                writer.WriteNumber("peak",    Math.Round(level.Peak, 3));
                writer.WriteBoolean("muted",  level.Muted);
                writer.WriteEndObject();
            }
        }
        catch (Exception ex) { writer.WriteStartObject(); writer.WriteString("error", ex.GetType().Name); writer.WriteEndObject(); }
        writer.WriteEndArray();

        var songHint = PlayerWindows.AnySong(windows);
        // When AnySong finds nothing, the property is written explicitly as null, so consumers
        // always see the key.
        if (songHint is (var player, var info))
        {
            writer.WriteStartObject("songFromWindows");
            writer.WriteString("player", player);
            writer.WriteString("title",  info.Title);
            writer.WriteString("artist", info.Artist);
            writer.WriteEndObject();
        }
        else writer.WriteNull("songFromWindows");

        writer.WriteEndObject();
        // The writer must be flushed before the raw newline is written to the stream, or the
        // newline would land ahead of the buffered JSON.
        writer.Flush();
        output.WriteByte((byte)'\n');
        output.Flush();
    }
}
