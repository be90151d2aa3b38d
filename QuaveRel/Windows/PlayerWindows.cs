/*
 * The player windows as Diagnose and the feed see them, and the song their titles name.
 */
using QuaveRel.Core;

namespace QuaveRel.Windows;

public static class PlayerWindows
{
    /// <summary>The visible top-level windows that a player profile recognises.</summary>
    public static IReadOnlyList<WindowSnapshot> All() => WindowDiscovery.Enumerate();

    /// <summary>The first player, in profile order, whose window titles SongTitles can read a song from.</summary>
    public static (string Player, SongInfo Song)? AnySong(IReadOnlyList<WindowSnapshot> windows)
    {
        foreach (var profile in PlayerProfiles.All)
            if (SongTitles.FromWindows(profile.Id, windows) is { } song) return (profile.Id, song);
        return null;
    }
}
