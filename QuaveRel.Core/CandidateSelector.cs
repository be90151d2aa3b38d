/*
 * Scores windows as possible desktop-lyric windows of a known player, and picks a winner only when
 * it clearly leads.
 */
namespace QuaveRel.Core;

public static class CandidateSelector
{
    public static WindowCandidate? Select(IEnumerable<WindowSnapshot> windows)
    {
        var ranked = windows.Select(Rank).Where(x => x is not null).Cast<WindowCandidate>().OrderByDescending(x => x.Score).ToArray();
        if (ranked.Length == 0) return null;
        // A lead of under 3 points counts as ambiguous, so no window is returned rather than a
        // guess.
        if (ranked.Length > 1 && ranked[0].Score - ranked[1].Score < 3) return null;
        return ranked[0];
    }

    public static WindowCandidate? Rank(WindowSnapshot w)
    {
        var profile = PlayerProfiles.Match(w);
        if (profile is null || !w.Visible || w.Minimized || w.Width < 20 || w.Height < 20 || w.Width > 8192 || w.Height > 2048) return null;
        var text = w.Title + " " + w.ClassName;
        var strong = w.Title.Contains("桌面歌词", StringComparison.OrdinalIgnoreCase)
            || w.ClassName.Contains("桌面歌词", StringComparison.OrdinalIgnoreCase)
            || w.ClassName.Contains("lyric", StringComparison.OrdinalIgnoreCase)
            || text.Contains("desktop lyric", StringComparison.OrdinalIgnoreCase)
            || w.Layered && w.Title.Trim().Equals("歌词", StringComparison.Ordinal);
        // Sizes are converted to 96-DPI units when Dpi is in the 96–480 range. For example, a
        // 1200×150 window at 144 DPI becomes 800×100, which makes it a horizontal strip and, if
        // layered, translucent, since 800 ≥ 4×100.
        var scale = w.Dpi is >= 96 and <= 480 ? w.Dpi / 96d : 1d;
        var logicalW = w.Width / scale; var logicalH = w.Height / scale;
        var horizontalStrip = w.Width >= 120 && logicalH <= 360 && logicalW >= logicalH * 1.5;
        var tallStrip = w.Width >= 120 && strong && w.Layered && logicalH <= 600 && logicalW >= logicalH * 1.2;
        var translucent = w.Width >= 120 && w.Layered && logicalH <= 220 && logicalW >= logicalH * 4;
        var vertical = strong && w.Layered && logicalW >= 16 && logicalW <= 360 && logicalH >= 120 && logicalH <= 1200
            && logicalH >= logicalW * 1.5;
        // Dialog-class windows, and titles that contain settings-like words, are rejected even
        // when their shape fits.
        if (!horizontalStrip && !tallStrip && !vertical || w.ClassName == "#32770"
            || new[] { "设置", "选项", "字体", "setting", "preference" }.Any(s => w.Title.Contains(s, StringComparison.OrdinalIgnoreCase)))
            return null;
        // A window needs a lyric marker or the wide layered shape. Scoring adds 10 for the marker,
        // 4 for translucency, 2 for a strip or vertical shape, and 2 for layering.
        if (!strong && !translucent) return null;
        return new WindowCandidate(w, profile, (strong ? 10 : 0) + ((horizontalStrip || vertical) ? 2 : 0)
            + (w.Layered ? 2 : 0) + (translucent ? 4 : 0));
    }
}
