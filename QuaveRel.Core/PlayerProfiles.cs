/*
 * Recognises a music player from a window's process name or product text, using a fixed table of
 * profiles.
 */
namespace QuaveRel.Core;

public static class PlayerProfiles
{
    public static PlayerProfile? Match(WindowSnapshot window)
    {
        // Both checks ignore case. The process check needs an exact match on the file name without
        // its extension, and the product check needs only a substring. When several profiles
        // match, the first one in table order wins.
        var name = System.IO.Path.GetFileNameWithoutExtension(window.Process);
        return System.Linq.Enumerable.FirstOrDefault(
            All,
            p => System.MemoryExtensions.Contains(
                p.Processes, name, System.StringComparer.OrdinalIgnoreCase)
                || System.Linq.Enumerable.Any(
                    p.Products, s => window.Product.Contains(
                        s, System.StringComparison.OrdinalIgnoreCase)));
    }

    public static readonly PlayerProfile[] All =
    [
        new("kugou", "酷狗音乐", ["kugou", "kugoumusic"], ["酷狗"]),
        new("qqmusic", "QQ音乐", ["qqmusic"], ["QQ音乐", "QQ Music"]),
        new("netease", "网易云音乐", ["cloudmusic"], ["网易云音乐"]),
        new("kuwo", "酷我音乐", ["kwmusic", "kuwo"], ["酷我"]),
        new("qishui", "汽水音乐",
            ["sodamusic", "qishuimusic", "汽水音乐"],
            ["汽水音乐", "Soda Music"]),
    ];
}
