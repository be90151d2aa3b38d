/*
 * Keeps plausible recognised lines, then for each distinct font size gathers similar-sized lines
 * of one orientation, merges fragments that share a track, and accepts a group of one or two
 * coherent lines. Groups contained in another are dropped and the rest are ranked by summed font ×
 * length × confidence. Any unclear outcome returns an empty list. Font is the size across the
 * reading direction and Length the size along it, so one code path serves horizontal and vertical
 * text.
 */
namespace QuaveRel.Ocr;

public static class SpatialLyricSelector
{
    public static IReadOnlyList<OcrLine> Select(IReadOnlyList<OcrLine> lines, int width, int height)
    {
        if (width <= 0 || height <= 0) return [];
        // A box at least 1.6 times taller than wide counts as vertical even if unflagged, e.g. a
        // box 20 wide and 40 tall.
        var candidates = lines
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Text) && x.Text.Trim().Length >= 2 && double.IsFinite(x.Confidence) && x.Confidence is >= .55 and <= 1 && x.Left >= 0 && x.Top >= 0 && x.Right <= width && x.Bottom <= height && x.Right > x.Left && x.Bottom > x.Top)
            .Select(x => x with { Text = x.Text.Trim(), Vertical = x.Vertical || x.Bottom - x.Top >= (x.Right - x.Left) * 1.6 })
            .Where(x => Font(x) >= 6).ToList();
        if (candidates.Count == 0) return [];
        if (candidates.Count > 64) return [];
        var groups = new List<IReadOnlyList<OcrLine>>();
        foreach (var font in candidates.Select(Font).Distinct())
        {
            // For font 20 the band keeps fonts from 13.6 to about 29.4; a band that mixes vertical
            // and horizontal lines is skipped.
            var match = candidates.Where(x => Font(x) >= font * .68 && Font(x) <= font / .68).ToList();
            if (match.Select(x => x.Vertical).Distinct().Count() != 1) continue;
            var group = Merge(match, width, height);
            if (group.Count > 0 && !groups.Any(x => x.SequenceEqual(group))) groups.Add(group);
        }
        // Contains compares lines by value, so merged lines rebuilt separately for each band still
        // match across groups.
        var ranked = groups.Where(a => !groups.Any(b => !ReferenceEquals(a, b) && a.All(x => b.Contains(x))))
            .OrderByDescending(x => x.Sum(x => Font(x) * Length(x) * x.Confidence)).ToArray();
        if (ranked.Length == 0) return [];
        if (ranked[0].Count == 1 && ranked.Skip(1).Any(x => x.Count == 2)) return [];
        var first = ranked[0].Sum(x => Font(x) * Length(x) * x.Confidence);
        // The winner needs 1.8 times the runner-up's score: 1000 against 600 fails, since 600 ×
        // 1.8 is 1080.
        if (ranked.Length > 1 && first < ranked[1].Sum(x => Font(x) * Length(x) * x.Confidence) * 1.8) return [];
        return ranked[0];
    }

    private static IReadOnlyList<OcrLine> Merge(List<OcrLine> candidates, int width, int height)
    {
        var vertical = candidates[0].Vertical;
        var chosen = new List<OcrLine>();
        foreach (var line in candidates.OrderBy(x => vertical ? x.Left : x.Top).ThenBy(x => vertical ? x.Top : x.Left))
        {
            // A fragment joins a chosen line on the same track that is at most 1.5 fonts away; a
            // negative gap means the boxes overlap.
            var existing = chosen.FindIndex(x => SameTrack(x, line) && AlongGap(x, line) <= Math.Max(Font(x), Font(line)) * 1.5);
            if (existing < 0) chosen.Add(line);
            else
            {
                var a = chosen[existing];
                var before = vertical ? a.Top <= line.Top : a.Left <= line.Left;
                var overlap = vertical ? Math.Min(a.Bottom, line.Bottom) - Math.Max(a.Top, line.Top) : Math.Min(a.Right, line.Right) - Math.Max(a.Left, line.Left);
                // Overlap beyond 60% of the shorter piece is the same text read twice, so only the
                // more confident copy is kept.
                if (overlap > Math.Min(Length(a), Length(line)) * .6)
                {
                    if (line.Confidence > a.Confidence) chosen[existing] = line;
                    continue;
                }
                // Confidence is weighted by text length: 0.9 over 4 characters and 0.6 over 2 give
                // 0.8.
                chosen[existing] = new OcrLine((before ? a.Text + line.Text : line.Text + a.Text), (a.Confidence * a.Text.Length + line.Confidence * line.Text.Length) / (a.Text.Length + line.Text.Length), Math.Min(a.Left, line.Left), Math.Min(a.Top, line.Top), Math.Max(a.Right, line.Right), Math.Max(a.Bottom, line.Bottom), vertical);
            }
        }
        if (chosen.Count is < 1 or > 2) return [];
        if (chosen.Count == 2 && !CoherentPair(chosen[0], chosen[1], width, height)) return [];
        return vertical ? chosen.OrderByDescending(x => x.Left).ToArray() : chosen.OrderBy(x => x.Top).ToArray();
    }

    private static double Font(OcrLine x) => x.Vertical ? x.Right - x.Left : x.Bottom - x.Top;
    private static double Length(OcrLine x) => x.Vertical ? x.Bottom - x.Top : x.Right - x.Left;
    private static bool SameTrack(OcrLine a, OcrLine b)
    {
        // Besides similar fonts, the centres across the reading axis must lie within 40% of the
        // smaller font.
        if (a.Vertical != b.Vertical || Math.Min(Font(a), Font(b)) < Math.Max(Font(a), Font(b)) * .68) return false;
        var center = a.Vertical ? (a.Left + a.Right) / 2.0 : (a.Top + a.Bottom) / 2.0;
        var other = b.Vertical ? (b.Left + b.Right) / 2.0 : (b.Top + b.Bottom) / 2.0;
        return Math.Abs(center - other) <= Math.Min(Font(a), Font(b)) * .4;
    }
    private static double AlongGap(OcrLine a, OcrLine b) => a.Vertical ? Math.Max(a.Top, b.Top) - Math.Min(a.Bottom, b.Bottom) : Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right);
    private static bool CoherentPair(OcrLine a, OcrLine b, int width, int height)
    {
        var font = Math.Max(Font(a), Font(b));
        var lateralGap = a.Vertical ? Math.Abs((a.Left + a.Right - b.Left - b.Right) / 2.0) : Math.Abs((a.Top + a.Bottom - b.Top - b.Bottom) / 2.0);
        if (lateralGap < font * .65 || lateralGap > font * 4) return false;
        var at = a.Vertical ? a.Top : a.Left;
        var ab = a.Vertical ? a.Bottom : a.Right;
        var bt = b.Vertical ? b.Top : b.Left;
        var bb = b.Vertical ? b.Bottom : b.Right;
        // Along the reading axis the pair passes if the spans overlap by 15% of the shorter line,
        // or if starts, ends or centres align within 1.5 fonts.
        if (Math.Min(ab, bb) - Math.Max(at, bt) >= Math.Min(Length(a), Length(b)) * .15) return true;
        if (Math.Abs(at - bt) <= font * 1.5 || Math.Abs(ab - bb) <= font * 1.5 || Math.Abs((at + ab - bt - bb) / 2.0) <= font * 1.5) return true;
        var axis = a.Vertical ? height : width;
        // Horizontal stagger: a starts and ends before b, a's leading margin mirrors b's trailing
        // margin within 1.5 fonts, and both margins stay within a quarter of the width.
        if (!a.Vertical && at < bt && ab < bb && Math.Abs(at - (axis - bb)) <= font * 1.5 && Math.Max(at, axis - bb) <= axis * .25) return true;
        // Otherwise the pair must reach both ends of the axis within 1.5 fonts, with the gap
        // between them no longer than the longer line.
        return Math.Min(at, bt) <= font * 1.5 && axis - Math.Max(ab, bb) <= font * 1.5 && Math.Max(at, bt) - Math.Min(ab, bb) <= Math.Max(Length(a), Length(b));
    }
}
