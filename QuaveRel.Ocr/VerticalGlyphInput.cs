/*
 * Lays the glyphs of a tall single column side by side, left to right, in reading order. Glyph
 * boxes come from the supplied components when they look like separate stacked characters, and
 * otherwise from a row projection against the border's dominant colour. Both routes are checked
 * for even size and spacing before any pixels are copied onto a background-filled image.
 */
namespace QuaveRel.Ocr;

internal static class VerticalGlyphInput
{
    public static bool TryCreate(OcrImage image, OcrBounds bounds, IReadOnlyList<OcrBounds> components, out OcrImage strip)
    {
        strip = new OcrImage(0, 0, []);
        if (bounds.Width < 3 || bounds.Height < bounds.Width * 1.6 || bounds.Left < 0 || bounds.Top < 0 || bounds.Right > image.Width || bounds.Bottom > image.Height) return false;
        var bg = Background(image, bounds);
        // Components are used only if at least two exist, each sized like one character and none
        // overlapping the next in top order.
        var glyphs = components.Count >= 2 && components.All(x => x.Width >= bounds.Width * .5 && x.Height >= bounds.Width * .25 && x.Height <= bounds.Width * 1.7) && components.OrderBy(x => x.Top).Zip(components.OrderBy(x => x.Top).Skip(1), (a, b) => b.Top >= a.Bottom).All(x => x)
            ? components.OrderBy(x => x.Top).ToList() : ProjectGlyphs(image, bounds, bg);
        if (glyphs.Count is < 2 or > 100) return false;
        var tallest = glyphs.Max(x => x.Height);
        // Any glyph under 28% of the tallest glyph's height rejects the column.
        if (glyphs.Any(x => x.Height < tallest * .28 || x.Left < bounds.Left || x.Right > bounds.Right || x.Top < bounds.Top || x.Bottom > bounds.Bottom)) return false;
        var gaps = glyphs.Zip(glyphs.Skip(1), (a, b) => b.Top - a.Bottom).ToArray();
        // Gaps must not be negative or exceed 1.6 column widths, and their spread must stay within
        // 0.8 widths, so spacing is even.
        if (gaps.Any(x => x < 0 || x > bounds.Width * 1.6) || gaps.Max() - gaps.Min() > bounds.Width * .8) return false;
        var stripHeight = tallest + 6;
        // The strip's width, and so its row stride in pixels: each glyph gets 3 pixels on either
        // side, so widths 20 and 22 give 54.
        var stripWidth = glyphs.Sum(x => x.Width + 6);
        // The long product keeps the size check itself from overflowing.
        if ((long)stripWidth * stripHeight > 8_000_000) return false;
        var buffer = new byte[stripWidth * stripHeight * 4];
        for (var i = 0; i < buffer.Length; i += 4) { buffer[i] = bg[0]; buffer[i + 1] = bg[1]; buffer[i + 2] = bg[2]; buffer[i + 3] = 255; }
        var x = 3;
        foreach (var glyph in glyphs)
        {
            // Each glyph is centred vertically under the 3-pixel top margin.
            var y = 3 + (tallest - glyph.Height) / 2;
            for (var r = 0; r < glyph.Height; r++)
                Array.Copy(image.Bgra, ((glyph.Top + r) * image.Width + glyph.Left) * 4, buffer, ((r + y) * stripWidth + x) * 4, glyph.Width * 4);
            x += glyph.Width + 6;
        }
        strip = new OcrImage(stripWidth, stripHeight, buffer);
        return true;
    }

    private static List<OcrBounds> ProjectGlyphs(OcrImage image, OcrBounds box, byte[] background)
    {
        var active = new bool[box.Height];
        for (var y = box.Top; y < box.Bottom; y++)
        {
            var count = 0;
            for (var x = box.Left; x < box.Right; x++)
            {
                var i = (y * image.Width + x) * 4;
                // A pixel counts as ink when any channel differs from the background by 42 or
                // more.
                if (Math.Max(Math.Abs(image.Bgra[i] - background[0]), Math.Max(Math.Abs(image.Bgra[i + 1] - background[1]), Math.Abs(image.Bgra[i + 2] - background[2]))) >= 42) count++;
            }
            active[y - box.Top] = count >= Math.Max(2, box.Width * .06);
        }
        var spans = new List<(int Top, int Bottom)>();
        var start = -1;
        // Running to active.Length inclusive closes a span that reaches the last row.
        for (var y = 0; y <= active.Length; y++)
        {
            if (y < active.Length && active[y]) { if (start < 0) start = y; continue; }
            if (start >= 0) { spans.Add((start, y)); start = -1; }
        }
        var merged = new List<(int Top, int Bottom)>();
        foreach (var span in spans)
        {
            // Spans at most a tenth of the width apart, but always at least 1 row, are joined into
            // one glyph.
            if (merged.Count > 0 && span.Top - merged[^1].Bottom <= Math.Max(1, box.Width * .1)) merged[^1] = (merged[^1].Top, span.Bottom); else merged.Add(span);
        }
        // A single span outside 0.25 to 1.7 widths rejects the whole projection.
        if (merged.Any(x => x.Bottom - x.Top < box.Width * .25 || x.Bottom - x.Top > box.Width * 1.7)) return [];
        return merged.Select(x => new OcrBounds(box.Left, box.Top + x.Top, box.Right, box.Top + x.Bottom)).ToList();
    }

    private static byte[] Background(OcrImage image, OcrBounds box)
    {
        var counts = new int[3, 256];
        for (var y = box.Top; y < box.Bottom; y++)
            for (var x = box.Left; x < box.Right; x++)
                if (x == box.Left || x == box.Right - 1 || y == box.Top || y == box.Bottom - 1)
                {
                    var offset = (y * image.Width + x) * 4;
                    for (var c = 0; c < 3; c++) counts[c, image.Bgra[offset + c]]++;
                }
        var result = new byte[3];
        for (var c = 0; c < 3; c++)
        {
            var best = 0;
            // Each channel's mode over the border pixels is taken separately, with ties going to
            // the lower value, so the resulting colour need not occur as an actual pixel.
            for (var v = 1; v < 256; v++) if (counts[c, v] > counts[c, best]) best = v;
            result[c] = (byte)best;
        }
        return result;
    }
}
