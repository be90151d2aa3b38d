/*
 * Collects up to two distinct lyric lines from accessibility text values, and rejects the whole
 * read when the input looks like something other than a lyric display. Each value is normalized
 * through LyricGate and split into lines. Lines that are too short, appear in the label list or
 * look like links are dropped, and then duplicates are removed.
 */
namespace QuaveRel.Core;

public static class AccessibleLyricText
{
    public const int MaxSources = 40;
    public const int ReadLimit = 245;
    static readonly HashSet<string> Noise = new(StringComparer.Ordinal)
    {
        "关闭", "锁定", "解锁", "设置", "字体", "颜色", "上一首", "下一首", "播放", "暂停",
        "桌面歌词", "歌词", "酷狗音乐", "QQ音乐", "网易云音乐", "酷我音乐", "汽水音乐",
        "歌词设置", "关闭歌词", "关闭桌面歌词", "显示桌面歌词", "隐藏桌面歌词", "开启桌面歌词",
        "最小化", "最大化", "恢复窗口", "播放全部"
    };
    /// <summary>
    /// Returns null on any value of 245 or more characters, a normalize failure, a kept line over
    /// 120 characters, a third distinct line, no lines at all, or joined text over 240. Null values
    /// are skipped, and only the first 40 values are read.
    /// </summary>
    public static string? Read(IEnumerable<string?> values)
    {
        var lines = new List<string>(2);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values.Take(MaxSources))
        {
            if (value is null) continue;
            if (value.Length >= ReadLimit) return null;
            string normalized;
            try { normalized = LyricGate.Normalize(value); }
            catch (ArgumentException) { return null; }
            foreach (var line in normalized.Split('\n'))
            {
                if (line.Length < 2 || Noise.Contains(line) || line.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("www.", StringComparison.OrdinalIgnoreCase) || line.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (line.Length > 120) return null;
                if (seen.Add(line))
                {
                    lines.Add(line);
                    if (lines.Count > 2) return null;
                }
            }
        }
        if (lines.Count == 0) return null;
        var text = string.Join('\n', lines);
        return text.Length <= 240 ? text : null;
    }
}
