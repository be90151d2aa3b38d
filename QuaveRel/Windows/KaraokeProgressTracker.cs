/*
 * Reads karaoke progress from a lyric window's pixels. Player lyric windows paint the sung part of
 * the current line in another colour than the rest, so for each OCR line box the ink (pixels that
 * differ from the box's border colour) is split into two colours, and the line is cut where the
 * sung colour gives way to the other along the reading direction: left to right, or top to bottom
 * for vertical lyrics. The sung colour is learned from the first split line (it is the one at the
 * start) and kept for the source until Reset, so later frames pick it by colour.
 */
using QuaveRel.Core;

namespace QuaveRel.Windows;

public sealed class KaraokeProgressTracker
{
    /// <summary>Largest channel difference at which a pixel still counts as the background.</summary>
    private const int InkDistance = 40;
    /// <summary>Smallest channel difference between the two ink colours.</summary>
    private const int ColourDistance = 48;
    /// <summary>Each colour needs this share of the ink columns, so noise cannot cut a line.</summary>
    private const double MinimumShare = 0.03;
    /// <summary>Largest share of ink columns on the wrong side of the cut, as an outline would give.</summary>
    private const double MaximumDisorder = 0.2;

    private int[]? sung;

    public void Reset() => sung = null;

    public LyricPresentation Analyze(int width, int height, byte[] bgra, LyricPresentation presentation, long now)
    {
        var vertical = presentation.Flow == LyricFlow.Vertical;
        var lines = presentation.Lines.Select(line =>
        {
            var progress = width > 0 && height > 0 && bgra.Length == width * height * 4
                ? Measure(width, height, bgra, line.Bounds, vertical) : null;
            return line with { Progress = progress, Active = progress is not null };
        }).ToArray();
        return presentation with { Lines = lines, ObservedAtMs = now };
    }

    private double? Measure(int width, int height, byte[] bgra, LyricTextBox box, bool vertical)
    {
        int left = Math.Clamp((int)box.Left, 0, width), right = Math.Clamp((int)Math.Ceiling(box.Right), 0, width);
        int top = Math.Clamp((int)box.Top, 0, height), bottom = Math.Clamp((int)Math.Ceiling(box.Bottom), 0, height);
        if (right - left < 4 || bottom - top < 4) return null;
        var background = Border(bgra, width, left, top, right, bottom);
        // Ink pixels with their position along the reading direction.
        var ink = new List<(int[] Colour, int Along)>();
        for (var y = top; y < bottom; y++)
            for (var x = left; x < right; x++)
            {
                var colour = Pixel(bgra, (y * width + x) * 4);
                if (Distance(colour, background) > InkDistance) ink.Add((colour, vertical ? y - top : x - left));
            }
        if (ink.Count < 8) return null;
        var (a, b) = TwoColours(ink.Select(p => p.Colour).ToList());
        // Anti-aliased edges give a colour between the ink and the background; that is not a second ink.
        if (a is null || b is null || Distance(a, b) < ColourDistance || Blend(a, b, background) || Blend(b, a, background)) return null;
        // Each position along the line is labelled by the colour most of its ink is nearest to.
        var length = vertical ? bottom - top : right - left;
        var votes = new int[length];
        foreach (var (colour, along) in ink) votes[along] += Distance(colour, a) <= Distance(colour, b) ? 1 : -1;
        var columns = Enumerable.Range(0, length).Where(i => votes[i] != 0).ToArray();
        int countA = columns.Count(i => votes[i] > 0), countB = columns.Length - countA;
        if (countA < Math.Max(2, columns.Length * MinimumShare) || countB < Math.Max(2, columns.Length * MinimumShare)) return null;
        // Without a learned colour, the sung one is the colour that starts the line.
        var sungIsA = sung is not null ? Distance(a, sung) <= Distance(b, sung)
            : columns.Where(i => votes[i] > 0).Average() < columns.Where(i => votes[i] < 0).Average();
        // The cut leaves the fewest columns on the wrong side: sung ones after it, others before it.
        int bestCut = 0, bestWrong = int.MaxValue, wrongBefore = 0;
        var sungAfter = sungIsA ? countA : countB;
        for (var k = 0; k <= columns.Length; k++)
        {
            if (wrongBefore + sungAfter < bestWrong) { bestWrong = wrongBefore + sungAfter; bestCut = k; }
            if (k == columns.Length) break;
            if (votes[columns[k]] > 0 == sungIsA) sungAfter--; else wrongBefore++;
        }
        if (bestWrong > columns.Length * MaximumDisorder || bestCut == 0) return null;
        sung = sungIsA ? a : b;
        int start = columns[0], end = columns[^1] + 1;
        var cut = bestCut == columns.Length ? end : columns[bestCut];
        return Math.Clamp((double)(cut - start) / (end - start), 0, 1);
    }

    /// <summary>Two ink colours by a few rounds of two-means, seeded with the commonest colour and the one farthest from it.</summary>
    private static (int[]? A, int[]? B) TwoColours(List<int[]> colours)
    {
        var a = colours.GroupBy(Key).MaxBy(g => g.Count())!.First();
        var b = colours.MaxBy(c => Distance(c, a))!;
        for (var round = 0; round < 5; round++)
        {
            var sumA = new long[4]; var sumB = new long[4]; int nA = 0, nB = 0;
            foreach (var c in colours)
            {
                var near = Distance(c, a) <= Distance(c, b);
                for (var ch = 0; ch < 4; ch++) (near ? sumA : sumB)[ch] += c[ch];
                if (near) nA++; else nB++;
            }
            if (nA == 0 || nB == 0) return (null, null);
            a = sumA.Select(s => (int)(s / nA)).ToArray();
            b = sumB.Select(s => (int)(s / nB)).ToArray();
        }
        return (a, b);
    }

    /// <summary>Whether colour lies on the way from the background to ink, as an edge pixel's mix of the two does.</summary>
    private static bool Blend(int[] colour, int[] ink, int[] background)
    {
        double along = 0, length = 0;
        for (var ch = 0; ch < 4; ch++)
        {
            along += (colour[ch] - background[ch]) * (double)(ink[ch] - background[ch]);
            length += (ink[ch] - background[ch]) * (double)(ink[ch] - background[ch]);
        }
        var t = length > 0 ? along / length : -1;
        return t is >= 0 and <= 1 && Enumerable.Range(0, 4).All(ch =>
            Math.Abs(colour[ch] - (background[ch] + t * (ink[ch] - background[ch]))) < ColourDistance / 2.0);
    }

    /// <summary>The commonest colour on the box's edge, in 16-level steps per channel.</summary>
    private static int[] Border(byte[] bgra, int width, int left, int top, int right, int bottom)
    {
        var edge = new List<int[]>();
        for (var x = left; x < right; x++) { edge.Add(Pixel(bgra, (top * width + x) * 4)); edge.Add(Pixel(bgra, ((bottom - 1) * width + x) * 4)); }
        for (var y = top; y < bottom; y++) { edge.Add(Pixel(bgra, (y * width + left) * 4)); edge.Add(Pixel(bgra, (y * width + right - 1) * 4)); }
        return edge.GroupBy(Key).MaxBy(g => g.Count())!.First();
    }

    private static int[] Pixel(byte[] bgra, int i) => [bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]];
    private static int Key(int[] c) => (c[0] >> 4) | (c[1] >> 4) << 4 | (c[2] >> 4) << 8 | (c[3] >> 4) << 12;
    private static int Distance(int[] a, int[] b) =>
        Math.Max(Math.Max(Math.Abs(a[0] - b[0]), Math.Abs(a[1] - b[1])), Math.Max(Math.Abs(a[2] - b[2]), Math.Abs(a[3] - b[3])));
}
