/*
 * Reads the lyric text a player's lyric window exposes to UI Automation: the names in the window's
 * subtree, read in one cached call, go through AccessibleLyricText, whose noise list and limits
 * are made for this.
 */
using QuaveRel.Core;
using Uia = QuaveRel.Feed.CompanionGiftReader.Uia;

namespace QuaveRel.Windows;

public static class AutomationTextReader
{
    /// <summary>A lyric window is small; more nodes than this are not read.</summary>
    public const int MaxNodes = 200;

    /// <summary>The lyric text, or "" when the window exposes none.</summary>
    public static string Read(nint hwnd)
    {
        // Init keeps its automation objects per thread, so it runs on the calling thread.
        if (!Uia.Init()) return "";
        var root = Uia.FromHandle(hwnd);
        if (root == 0) return "";
        try
        {
            var tree = Uia.Tree(root, false, MaxNodes, out _);
            return tree is null ? "" : AccessibleLyricText.Read(tree.Walk().Select(n => n.Name).Where(n => n.Length > 0)) ?? "";
        }
        finally { Uia.Release(root); }
    }
}
