/*
 * Reads one gift row, cut out of the gift list as its texts and image names, into giver, gift and
 * count. A row reads like "giver, send keyword, gift name, count token", spread over one or more
 * texts; without a keyword, a text or image that the gift-name table knows stands for the gift.
 */
using System.Text.RegularExpressions;

namespace QuaveRel.Core;

/// <summary>
/// One row of the gift list. Identity is one giver's one gift, the key a combo folds into; Key adds
/// the count, so it names one exact row.
/// </summary>
public sealed record GiftRow(string User, string GiftName, int? GiftId, int Count)
{
    public string Identity => User + "\n" + GiftName;
    public string Key => Identity + "\n" + Count;
}

public static partial class GiftParser
{
    /// <summary>
    /// Returns null when no gift name can be read. The giver may be empty, and a row without a
    /// count token counts one.
    /// </summary>
    public static GiftRow? Parse(IReadOnlyList<string> texts, IReadOnlyList<string> images, GiftNames? names)
    {
        string user = "", gift = "";
        int? count = null;
        // The first keyword text splits the row: what stands before the keyword in the same text,
        // or else the nearest earlier text, is the giver.
        var at = -1;
        for (var k = 0; k < texts.Count && at < 0; k++) if (GiftText.FindKeyword(texts[k]).Pos >= 0) at = k;
        if (at >= 0)
        {
            var (pos, len) = GiftText.FindKeyword(texts[at]);
            user = texts[at][..pos].Trim();
            if (user.Length == 0) user = Giver(texts, at);
            (gift, count) = Split(texts[at][(pos + len)..]);
            // Otherwise the gift is the first later text that is not a count, then a known image,
            // then any image.
            for (var k = at + 1; k < texts.Count && gift.Length == 0; k++)
                if (!GiftText.IsCountToken(texts[k])) (gift, count) = Split(texts[k]);
        }
        else
        {
            var named = -1;
            for (var k = 0; k < texts.Count && named < 0; k++) if (names?.Has(texts[k]) == true) named = k;
            if (named >= 0)
            {
                gift = texts[named].Trim();
                user = Giver(texts, named);
            }
            else if (names is not null && images.FirstOrDefault(names.Has) is { } image)
            {
                gift = image.Trim();
                user = Giver(texts, texts.Count);
            }
            at = named;
        }
        if (gift.Length == 0 && at >= 0)
            gift = (names is null ? null : images.FirstOrDefault(names.Has))?.Trim() ?? images.FirstOrDefault(i => i.Trim().Length > 0)?.Trim() ?? "";
        if (gift.Length == 0) return null;
        // A count token anywhere after the anchor text fills a count the gift text did not carry.
        for (var k = Math.Max(0, at + 1); k < texts.Count && count is null; k++) count = GiftText.Count(texts[k]);
        return new GiftRow(user, gift, names?.IdOf(gift), count ?? 1);
    }

    /// <summary>
    /// The nearest text before index that is neither a clock reading nor a count; "" when none.
    /// </summary>
    private static string Giver(IReadOnlyList<string> texts, int index)
    {
        for (var k = index - 1; k >= 0; k--)
        {
            var text = texts[k].Trim();
            if (text.Length > 0 && !GiftText.IsClock(text) && !GiftText.IsCountToken(text)) return text;
        }
        return "";
    }

    /// <summary>"玫瑰 x3" gives (玫瑰, 3); a text without a trailing count keeps a null count.</summary>
    private static (string Gift, int? Count) Split(string text)
    {
        var m = TrailingCount().Match(text.Trim());
        if (m.Success && int.TryParse(m.Groups[2].Value, out var n)) return (m.Groups[1].Value.Trim(), n);
        return (text.Trim(), null);
    }

    [GeneratedRegex(@"^(.*?)\s*[xX×✕*]\s*(\d+)$")] private static partial Regex TrailingCount();
}
