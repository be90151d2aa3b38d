/*
 * The one place that talks to the system media sessions for the feed: which player a session
 * belongs to, and the song, timeline and play state of the session the feed follows, chosen with
 * MediaSessionPick.
 */
using QuaveRel.Core;
using Windows.Media.Control;

namespace QuaveRel.Feed;

/// <summary>What the followed media session says; Song is null when it names no title.</summary>
public sealed record MediaReading(string Player, SongInfo? Song, MediaTimeline? Timeline, bool Playing);

public static class MediaSessionReader
{
    /// <summary>
    /// The player id whose process names hold the app id's executable name, ignoring case and
    /// ".exe"; "" for an app that is no known player. "C:\Apps\QQMusic.exe" gives "qqmusic".
    /// </summary>
    public static string PlayerOf(string sourceAppUserModelId)
    {
        var name = (sourceAppUserModelId ?? "").Split('\\', '/')[^1];
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return PlayerProfiles.All.FirstOrDefault(p => p.Processes.Contains(name, StringComparer.OrdinalIgnoreCase))?.Id ?? "";
    }

    /// <summary>
    /// The system's session manager. Off Windows WinRT is not touched at all: its runtime, once
    /// activated without COM, fails later in a finalizer and ends the process.
    /// </summary>
    public static async Task<GlobalSystemMediaTransportControlsSessionManager> Manager() =>
        OperatingSystem.IsWindows()
            ? await GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask()
            : throw new PlatformNotSupportedException("System media sessions need Windows.");

    /// <summary>
    /// Reads the session MediaSessionPick chooses, preferring preferPlayer; null when there is no
    /// session. The position runs on from the session's last update while it plays.
    /// </summary>
    public static async Task<MediaReading?> ReadAsync(string preferPlayer)
    {
        var manager = await Manager();
        var sessions = manager.GetSessions().ToArray();
        var current = manager.GetCurrentSession()?.SourceAppUserModelId;
        var candidates = sessions.Select(s => new MediaSessionPick.Candidate(PlayerOf(s.SourceAppUserModelId),
            s.GetPlaybackInfo()?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
            s.SourceAppUserModelId == current)).ToArray();
        var index = MediaSessionPick.Choose(candidates, preferPlayer);
        if (index < 0) return null;
        var session = sessions[index];
        var playing = candidates[index].Playing;
        var properties = await session.TryGetMediaPropertiesAsync().AsTask();
        SongInfo? song = string.IsNullOrWhiteSpace(properties?.Title) ? null : new SongInfo(properties.Title, properties.Artist ?? "", "session");
        var line = session.GetTimelineProperties();
        MediaTimeline? timeline = null;
        if (line is not null && line.EndTime > TimeSpan.Zero)
        {
            var position = line.Position + (playing ? DateTimeOffset.Now - line.LastUpdatedTime : TimeSpan.Zero);
            timeline = new MediaTimeline((long)Math.Clamp(position.TotalMilliseconds, 0, line.EndTime.TotalMilliseconds),
                (long)line.EndTime.TotalMilliseconds, playing);
        }
        return new MediaReading(candidates[index].Player, song, timeline, playing);
    }
}
