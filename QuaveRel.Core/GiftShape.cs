/*
 * Reduces gift-surface text and UI trees to a structural outline. Mask keeps listed words, digits
 * and separators and turns every other character run into its length. Describe prints a node tree
 * one line per node, passing each name through Mask.
 */
using System;
using System.Linq;
using System.Text;

namespace QuaveRel.Core;

/// <summary>
/// A shape of the gift surface, for when it has not been described yet.
///
/// Nicknames and free text are personal, but the structure of a row is not, so
/// digits and a few separators are kept, structural words are kept verbatim,
/// and every other run of characters is replaced by its length.
/// </summary>
public static class GiftShape
{
    /// <summary>Words kept verbatim: they describe what a row <i>is</i> rather than
    /// what is in it.</summary>
    private static readonly string[] Keep =
        { "礼物", "评论", "互动消息", "全部", "发送", "送出了", "送出", "送给主播", "送给", "赠送", "连击", "观众榜", "展示本场" };

    /// <summary>The text with structural words, digits and separators kept and every
    /// other run replaced by its length.</summary>
    public static string Mask(string text, GiftNames? names = null)
    {
        if (text.Length == 0) return "";
        // Identifies the window rather than describing it, so hiding it would
        // emit the same null as every other window and discard the accuracy.
        if (names != null && names.Has(text)) return text;
        // These wrap and define the room's results surface in ANY language and
        // frame — the exact highest-value visual evidence. They carry only
        // structural chrome (no nicknames/counts/personal text), so keeping them
        // verbatim is safe and multilingual, unlike a Chinese-word shape test.
        if (text.Contains("礼物消息", StringComparison.Ordinal) || text.Contains("展示本场", StringComparison.Ordinal))
            return text;
        var b = new StringBuilder();
        var run = 0;
        // Emits the pending run as its length, for example "‹5字›", and resets it.
        void Flush() { if (run > 0) { b.Append('‹').Append(run).Append("字›"); run = 0; } }

        for (var i = 0; i < text.Length;)
        {
            // Keep is searched in array order and the first match wins, so longer forms such as
            // 送出了 are listed before their prefixes such as 送出.
            var word = Keep.FirstOrDefault(k =>
                string.CompareOrdinal(text, i, k, 0, k.Length) == 0);
            if (word != null) { Flush(); b.Append(word); i += word.Length; continue; }

            var c = text[i];
            // X or x counts as a digit only before a digit, so "Alice送出了x3" becomes "‹5字›送出了x3".
            var digit = char.IsDigit(c)
                     || ((c == 'X' || c == 'x') && i + 1 < text.Length && char.IsDigit(text[i + 1]));
            if (digit || c is ' ' or '*' or ':' or '×' or '✕' or '：')
            { Flush(); b.Append(c); i++; }
            else if (char.IsSurrogate(c) && i + 1 < text.Length) { run++; i += 2; }
            else { run++; i++; }
        }
        Flush();
        return b.ToString();
    }

    /// <summary>The tree as an indented outline, nothing deeper or wider than
    /// that. Enough to know what is there to describe, without printing the
    /// thing it stands in for.</summary>
    public static string Describe(GiftNode node, GiftNames? names = null, int maxLines = 400)
    {
        var b = new StringBuilder();
        var lines = 0;

        void Go(GiftNode n, int depth)
        {
            // The counter advances before the check, so at most maxLines nodes are printed. Once
            // it reaches maxLines, each remaining node returns at once without visiting its
            // children.
            if (lines++ >= maxLines) return;
            b.Append(' ', depth * 2).Append(n.Type);
            // Class names are cut to their first 40 chars. Child counts are shown in brackets.
            if (n.Class.Length > 0) b.Append(" .").Append(n.Class.Length > 40 ? n.Class[..40] : n.Class);
            if (n.Name.Length > 0) b.Append(" 「").Append(Mask(n.Name, names)).Append('」');
            if (n.Kids.Count > 0) b.Append(" [").Append(n.Kids.Count).Append(']');
            b.Append('\n');
            foreach (var k in n.Kids) Go(k, depth + 1);
        }
        Go(node, 0);
        return b.ToString();
    }
}
