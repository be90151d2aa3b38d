/*
 * The gift-name table the user hands the program: one gift name a line, optionally followed by
 * whitespace and the gift's numeric id. Blank lines are skipped, and a later line for the same
 * name replaces an earlier one.
 */
namespace QuaveRel.Core;

public sealed class GiftNames
{
    private readonly Dictionary<string, int?> ids = new(StringComparer.Ordinal);

    public GiftNames(IEnumerable<string> lines)
    {
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // "玫瑰 12" names 玫瑰 with id 12, while "小心心" has no id.
            var split = line.LastIndexOfAny([' ', '\t']);
            if (split > 0 && int.TryParse(line.AsSpan(split + 1), out var id)) ids[line[..split].TrimEnd()] = id;
            else ids[line] = null;
        }
    }

    public static GiftNames Load(string path) => new(File.ReadLines(path));

    public bool Has(string name) => ids.ContainsKey(name.Trim());

    public int? IdOf(string name) => ids.TryGetValue(name.Trim(), out var id) ? id : null;
}
