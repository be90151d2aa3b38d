/*
 * Works in two phases over one working list of the distinct, non-empty boxes. First, each box in
 * left-then-top order seeds a candidate column that grows until it stops changing, and only
 * accepted columns are removed from the list. Then the leftover boxes are scanned top to bottom.
 * Tall boxes become single regions, and the others join the first row whose union box they
 * neighbour.
 */
namespace QuaveRel.Ocr;

/// <summary>
/// An axis-aligned bounding box with inclusive left/top edges and exclusive right/bottom edges.
/// </summary>
internal readonly record struct OcrBounds(int Left, int Top, int Right, int Bottom)
{
    public int Width => Right - Left;

    public int Height => Bottom - Top;
}

internal sealed record OcrRegion(
    OcrBounds Bounds,
    bool Vertical,
    IReadOnlyList<OcrBounds> Components);

internal static class OcrGeometry
{
    public static IReadOnlyList<OcrRegion> MergeDetections(IReadOnlyList<OcrBounds> boxes)
    {
        // Distinct relies on record value equality, so identical boxes collapse to one and later
        // Contains/Remove calls match by value.
        List<OcrBounds> remaining = boxes.Where(x => x.Width > 0 && x.Height > 0).Distinct().ToList();
        List<OcrRegion> merged = [];

        foreach (OcrBounds seed in remaining.OrderBy(x => x.Left).ThenBy(x => x.Top).ToArray())
        {
            // An earlier seed's accepted column may already have removed this box.
            if (!remaining.Contains(seed))
                continue;

            List<OcrBounds> column = [seed];
            bool changed;
            // Repeats passes because a box that joins can bring further boxes within reach.
            do
            {
                changed = false;
                foreach (OcrBounds box in remaining.ToArray())
                {
                    if (column.Contains(box))
                        continue;
                    if (!column.Any(x => ColumnNeighbours(x, box)))
                        continue;
                    // The candidate must overlap every member horizontally, not just one
                    // neighbour, so the column cannot drift sideways.
                    if (column.Any(x => XOverlap(x, box) < Math.Min(x.Width, box.Width) * 0.5))
                        continue;

                    column.Add(box);
                    changed = true;
                }
            } while (changed);

            column = column.OrderBy(x => x.Top).ToList();
            OcrBounds columnBounds = Union(column);
            // A box 10 wide counts as tall only when it is at least 16 high.
            bool looksLikeColumn = column.Count >= 2 && column.All(x => x.Height >= x.Width * 1.6);
            double[] gaps = column.Zip(column.Skip(1), (a, b) => (double)(b.Top - a.Bottom)).ToArray();
            // Gaps must be evenly spaced. With a widest box of 20, gaps of 2 and 14 give a spread
            // of 12, which is within 16, so the column is kept.
            if ((column.Count >= 3 || looksLikeColumn) && columnBounds.Height >= columnBounds.Width * 1.6 &&
                (gaps.Length == 0 || gaps.Max() - gaps.Min() <= column.Max(x => x.Width) * 0.8))
            {
                merged.Add(new OcrRegion(columnBounds, true, column));
                foreach (OcrBounds box in column)
                    remaining.Remove(box);
            }
        }

        List<List<OcrBounds>> rows = [];
        foreach (OcrBounds box in remaining.OrderBy(x => x.Top).ThenBy(x => x.Left))
        {
            if (box.Height >= box.Width * 1.6)
            {
                merged.Add(new OcrRegion(box, true, [box]));
                continue;
            }

            // Rows are tested against their current union, which widens as boxes join, so earlier
            // rows take priority.
            int existing = rows.FindIndex(x => RowNeighbours(Union(x), box));
            if (existing >= 0)
                rows[existing].Add(box);
            else
                rows.Add([box]);
        }

        merged.AddRange(rows.Select(x => new OcrRegion(Union(x), false, x)));
        return merged.OrderBy(x => x.Bounds.Top).ThenBy(x => x.Bounds.Left).ToArray();
    }

    private static bool RowNeighbours(OcrBounds a, OcrBounds b)
    {
        double textHeight = Math.Max(a.Height, b.Height);
        if (Math.Min(a.Height, b.Height) < textHeight * 0.6)
            return false;
        double verticalCenterDistance = Math.Abs((a.Top + a.Bottom - b.Top - b.Bottom) / 2.0);
        if (verticalCenterDistance > Math.Min(a.Height, b.Height) * 0.48)
            return false;
        // This is negative when the boxes overlap horizontally, so overlapping boxes always pass
        // the gap limit.
        int horizontalGap = Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right);
        return horizontalGap <= textHeight * 2.0;
    }

    private static bool ColumnNeighbours(OcrBounds a, OcrBounds b)
    {
        if (a.Height < a.Width * 0.6 || b.Height < b.Width * 0.6)
            return false;
        if (Math.Min(a.Width, b.Width) < Math.Max(a.Width, b.Width) * 0.6)
            return false;
        if (XOverlap(a, b) < Math.Min(a.Width, b.Width) * 0.5)
            return false;
        if (Math.Min(a.Height, b.Height) < Math.Max(a.Height, b.Height) * 0.5)
            return false;

        // A negative gap means vertical overlap, which is tolerated up to 30% of the shorter
        // height.
        int verticalGap = Math.Max(a.Top, b.Top) - Math.Min(a.Bottom, b.Bottom);
        return verticalGap >= -Math.Min(a.Height, b.Height) * 0.3 &&
               verticalGap <= Math.Max(a.Width, b.Width) * 1.5;
    }

    /// <summary>
    /// The result is negative when the boxes are horizontally disjoint.
    /// </summary>
    private static int XOverlap(OcrBounds a, OcrBounds b)
        => Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);

    private static OcrBounds Union(IReadOnlyList<OcrBounds> boxes)
        => new(
            boxes.Min(x => x.Left),
            boxes.Min(x => x.Top),
            boxes.Max(x => x.Right),
            boxes.Max(x => x.Bottom));
}
