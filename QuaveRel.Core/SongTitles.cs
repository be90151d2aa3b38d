/*
 * Turns a music player's window title into a song and artist. It checks window snapshots whose
 * matched player profile equals the requested player and returns the first title that parses. Only
 * "netease" has parsing rules, so any other player yields null.
 */
using System.Text.RegularExpressions;

namespace QuaveRel.Core;

public sealed record SongInfo(string Title, string Artist, string Source = "window", string? Thumb = null);

public static class SongTitles
{
    public static readonly string[] Implemented = ["netease"];

    public static SongInfo? FromWindows(string player, IEnumerable<WindowSnapshot> windows)
    {
        foreach (var window in windows)
        {
            if (PlayerProfiles.Match(window)?.Id != player) continue;
            var parsed = Parse(player, window.Title);
            if (parsed is not null) return parsed;
        }
        return null;
    }

    public static SongInfo? Parse(string player, string title)
    {
        title = (title ?? "").Trim();
        if (title.Length == 0) return null;
        if (player == "netease")
        {
            // Titles that start with one fixed marker or contain the other are rejected as
            // non-song windows.
            if (title.StartsWith("网易云音乐", StringComparison.Ordinal) ||
                title.Contains("桌面歌词", StringComparison.Ordinal)) return null;
            // The last " - " is used, so "Song - A - Band" gives song "Song - A" and artist
            // "Band".
            var split = title.LastIndexOf(" - ", StringComparison.Ordinal);
            if (split <= 0 || split + 3 >= title.Length) return null;
            var song = title[..split].Trim();
            var artist = title[(split + 3)..].Trim();
            return song.Length > 0 && artist.Length > 0 ? new(song, artist) : null;
        }
        return null;
    }
}
