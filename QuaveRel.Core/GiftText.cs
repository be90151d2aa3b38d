/*
 * Recognises the kinds of text a gift list is made of: the send keyword inside a row, count
 * tokens such as x3, clock readings, the gift area's header and the placeholder it shows before
 * any gift arrives.
 */
using System.Text.RegularExpressions;

namespace QuaveRel.Core;

public static partial class GiftText
{
    /// <summary>
    /// Longer forms come before their prefixes, so at one position 送出了 wins over 送出 and
    /// 送给主播 over 送给.
    /// </summary>
    private static readonly string[] Keywords = ["送出了", "送出", "送给主播", "送给", "赠送"];

    /// <summary>
    /// The earliest keyword in the text, as its position and length; (-1, 0) when there is none.
    /// "Alice送出了玫瑰" gives (5, 3).
    /// </summary>
    public static (int Pos, int Len) FindKeyword(string text)
    {
        for (var i = 0; i < text.Length; i++)
            foreach (var k in Keywords)
                if (string.CompareOrdinal(text, i, k, 0, k.Length) == 0) return (i, k.Length);
        return (-1, 0);
    }

    /// <summary>x3, X 3, ×3, ✕3 or *3, alone in the text.</summary>
    public static bool IsCountToken(string text) => CountToken().IsMatch(text.Trim());

    /// <summary>The count of a count token, or null when the text is none or too large.</summary>
    public static int? Count(string text)
    {
        var m = CountToken().Match(text.Trim());
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }

    /// <summary>12:03 or 12:03:45, with an ASCII or full-width colon.</summary>
    public static bool IsClock(string text) => Clock().IsMatch(text.Trim());

    /// <summary>
    /// The gift area's title with 消息 already removed: 礼物 followed by nothing but a count and
    /// brackets, such as "礼物" or "礼物(12)".
    /// </summary>
    public static bool IsHeader(string text) => Header().IsMatch(text.Trim());

    /// <summary>
    /// The short text an empty gift area shows, such as "暂无礼物消息" or "还没有人送礼物".
    /// </summary>
    public static bool IsPlaceholder(string text) =>
        text.Length <= 20 && text.Contains("礼物", StringComparison.Ordinal)
        && (text.Contains("暂无", StringComparison.Ordinal) || text.Contains("没有", StringComparison.Ordinal));

    [GeneratedRegex(@"^[xX×✕*]\s*(\d+)$")] private static partial Regex CountToken();
    [GeneratedRegex(@"^\d{1,2}[:：]\d{2}([:：]\d{2})?$")] private static partial Regex Clock();
    [GeneratedRegex(@"^礼物\s*[(（\[【]?\s*\d*\s*[)）\]】]?$")] private static partial Regex Header();
}
