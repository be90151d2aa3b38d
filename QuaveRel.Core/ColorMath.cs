/*
 * Reads the #rrggbb colour strings that lyric styles store.
 */
using System.Globalization;

namespace QuaveRel.Core;

public static class ColorMath
{
    /// <summary>
    /// Accepts exactly '#' and six hex digits of either case, so "#f5f4f1" gives 0xF5F4F1 while
    /// "f5f4f1", "#fff" and "#f5f4f1ff" are refused.
    /// </summary>
    public static bool TryParseHex(string value, out int rgb)
    {
        rgb = 0;
        return value is { Length: 7 } && value[0] == '#' && value.Skip(1).All(char.IsAsciiHexDigit)
            && int.TryParse(value.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb);
    }
}
