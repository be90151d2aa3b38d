/*
 * Locates the gift area in an accessibility tree and turns it into one row of texts and images per
 * gift. Find tries four kinds of start point in a fixed order: placeholder text, a gift-message
 * header, keyword anchors, then gift-name anchors. Each start point is widened by Section until
 * the next ancestor would contain a boundary marker. Rows then cuts the result in one of two ways
 * and keeps whichever gives more rows that GiftParser can read a giver from: by the flat token
 * order (Linear) or by the containers around anchors (ByContainer). Found.Slice tells Rows to use
 * only the token cut.
 */
namespace QuaveRel.Core;

/// <summary>通话界面<b>礼物事件</b>的 AXTree 定位。
/// 依次以 placeholder、「礼物消息」头部、关键字锚点、礼物名锚点为起点；
/// 起点向上扩展为区段，止于含边界触点的祖先。
/// 锚点兜底时取被最多锚点共享的那个区段。</summary>
public static class GiftLocate
{
    /// <summary>
    /// How records which route produced the section, such as "header+slice". Slice means Section is
    /// a wider parent whose gift rows must be cut out of its token order.
    /// </summary>
    public sealed record Found(GiftNode Section, string How, bool Slice = false);

    /// <summary>礼物区边界触点：输入框、「发送」按钮、评论区或观众榜的标题、
    /// 以「说点什么」开头的文本。</summary>
    public static bool IsStopMarker(GiftNode n) =>
        n.Type == "edit"
      || (n.Type == "button" && n.Name == "发送")
      || (n.Type == "text" && ((n.Name.Contains("评论", StringComparison.Ordinal) && (n.Name.Contains("展示", StringComparison.Ordinal) || n.Name.Length <= 6))
                            || (n.Name.Contains("观众榜", StringComparison.Ordinal))
                            || n.Name.StartsWith("说点什么", StringComparison.Ordinal)));

    /// <summary>
    /// Checks the node and all its descendants, so any ancestor of a marker also counts as stopped.
    /// </summary>
    private static bool HasStop(GiftNode n) => n.Walk().Any(IsStopMarker);

    /// <summary>从起点向上，一直扩到下一层祖先会含边界触点为止。</summary>
    public static GiftNode Section(GiftNode start)
    {
        // Starts from start itself, so the result is never above an ancestor that holds a marker.
        // Example: text → A → B, where B contains an edit, gives A. If the direct parent already
        // has a marker, start is returned unchanged.
        var sec = start;
        for (var up = start.Parent; up is not null; up = up.Parent)
        {
            if (HasStop(up)) break;
            sec = up;
        }
        return sec;
    }

    /// <summary>优先级 placeholder &gt; 头部词 &gt; 关键字 &gt; 礼物名，任一找到即停；都没有则返回 null。</summary>
    public static Found? Find(GiftNode root, GiftNames? names = null)
    {
        var ph = root.Walk().FirstOrDefault(n => n.Type == "text" && GiftText.IsPlaceholder(n.Name));
        if (ph is not null) return Around(ph, "placeholder", names);

        var head = root.Walk().FirstOrDefault(n => n.Type == "text" &&
            n.Name.Contains("礼物消息", StringComparison.Ordinal) && GiftText.IsHeader(n.Name.Replace("消息", "")));
        if (head is not null) return Around(head, "header", names);

        // Keyword anchors are tried before gift-name anchors; gift-name anchors are only collected
        // when a name table is given.
        foreach (var (how, anchors) in new[] { ("keyword", Anchors(root, null)), ("names", names is null ? new List<GiftNode>() : Anchors(root, names)) })
        {
            if (anchors.Count == 0) continue;
            // Each anchor maps to its section, and the section shared by the most anchors wins.
            // Example: anchors a1 and a2 reach S and a3 reaches T, so S is chosen. On a tie, the
            // group met first in anchor order wins, because OrderByDescending keeps the original
            // order.
            var section = anchors.Select(Section).GroupBy(s => s.Id).OrderByDescending(g => g.Count()).First().First();
            return new Found(section, how);
        }
        return null;
    }

    private static bool HasAnchors(GiftNode n, GiftNames? names) =>
        Anchors(n, null).Count > 0 || (names is not null && Anchors(n, names).Count > 0);

    /// <summary>起点所在区段本身有锚点就用它；否则看它后面的兄弟（到边界或别的区头为止）：
    /// 恰有一个带锚点且有孩子的兄弟则取之，不然退回父节点按切片处理。</summary>
    private static Found Around(GiftNode start, string how, GiftNames? names)
    {
        var sec = Section(start);
        // A header or placeholder often sits in its own small section with no gifts in it. The
        // sibling search below handles that case; a root section is returned as is.
        if (HasAnchors(sec, names) || sec.Parent is null) return new Found(sec, how);

        var kids = sec.Parent.Kids;
        List<GiftNode> hits = new();
        // Only siblings after the section are scanned, and the scan stops at the first sibling
        // holding a boundary marker or another area's header.
        for (var k = IndexOf(kids, sec) + 1; k < kids.Count; k++)
        {
            var kid = kids[k];
            if (HasStop(kid) || IsOtherHeader(kid)) break;
            if (HasAnchors(kid, names)) hits.Add(kid);
        }
        // If no sibling or several siblings have anchors, or the single one is a leaf, the parent
        // is returned as a slice. Linear then starts after the header inside it.
        if (hits.Count != 1 || hits[0].Kids.Count <= 0) return new Found(sec.Parent, how + "+slice", true);
        return new Found(hits[0], how + "+list");
    }

    private static int IndexOf(IReadOnlyList<GiftNode> kids, GiftNode n)
    {
        for (var k = 0; k < kids.Count; k++)
            if (ReferenceEquals(kids[k], n)) return k;
        return -1;
    }

    /// <summary>别的区头：不含「礼物」的短文本，含「评论」或同时含「观众」「榜」。</summary>
    private static bool IsOtherHeader(GiftNode n) =>
        n.Walk().Any(d => d.Type == "text" && d.Name.Length <= 8 && !d.Name.Contains("礼物", StringComparison.Ordinal)
            && (d.Name.Contains("评论", StringComparison.Ordinal)
                || (d.Name.Contains("观众", StringComparison.Ordinal) && d.Name.Contains("榜", StringComparison.Ordinal))));

    /// <summary>锚点：names 为 null 时是带关键字的非空文本（不超过 120 字），
    /// 否则是礼物名表里有的文本。</summary>
    public static System.Collections.Generic.List<GiftNode> Anchors(GiftNode root, GiftNames? names) =>
        names is null
            ? root.Walk().Where(n => n.Type == "text" && n.Name.Length > 0 && GiftText.FindKeyword(n.Name).Pos >= 0 && n.Name.Length <= 120).ToList()
            : root.Walk().Where(n => n.Type == "text" && n.Name.Length > 0 && names.Has(n.Name)).ToList();

    public static List<(List<string> Texts, List<string> Images)> Rows(GiftNode section, GiftNames? names = null, bool slice = false)
    {
        // A slice is never cut by container, because its containers could hold the header and
        // other areas.
        if (slice) return Linear(section, names, slice: true);
        var containerRows = ByContainer(section, names);
        // If there is no anchor for containers, the token cut is skipped too and an empty list is
        // returned.
        if (containerRows.Count == 0) return containerRows;
        var linearRows = Linear(section, names, slice: false);
        // The token cut wins only when it strictly beats the container cut, so a tie keeps the
        // container rows.
        return Named(linearRows, names) > Named(containerRows, names) ? linearRows : containerRows;
    }

    private static int Named(List<(List<string> Texts, List<string> Images)> rows, GiftNames? names) =>
        rows.Count(r => GiftParser.Parse(r.Texts, r.Images, names)?.User is { Length: > 0 });

    /// <summary>按 flat 序列切行。候选是带关键字的文本；没有时依次退到礼物名表里的文本、图片。
    /// 每行从上一行之后延伸到数量记号、礼物名或候选后的第一个值为止。
    /// <paramref name="slice"/> 时从头部或 placeholder 之后开始，遇到别的区头即停。</summary>
    public static List<(List<string> Texts, List<string> Images)> Linear(GiftNode section, GiftNames? names = null, bool slice = false)
    {
        // Stop markers are kept even when their name is empty, so that the boundary search below
        // can see them.
        var toks = section.Walk().Where(n => (n.Type == "text" || n.Type == "image") && n.Name.Length > 0 || IsStopMarker(n)).ToList();
        bool IsText(int k) => toks[k].Type == "text";

        var start = 0;
        var end = toks.Count;
        if (slice)
        {
            // 从头部或 placeholder 之后开始
            var h = toks.FindIndex(n => n.Type == "text" &&
                (GiftText.IsPlaceholder(n.Name) || (n.Name.Contains("礼物消息", StringComparison.Ordinal) && GiftText.IsHeader(n.Name.Replace("消息", "")))));
            if (h >= 0) start = h + 1;
        }
        // Tokens after the first boundary marker, or after another area's header when slicing,
        // never reach any row.
        for (var k = start; k < toks.Count; k++) if (IsStopMarker(toks[k]) || (slice && IsOtherHeader(toks[k]))) { end = k; break; }

        List<int> cand = new();
        for (var k = start; k < end; k++)
        {
            if (!IsText(k) || toks[k].Name.Length > 120) continue;
            var kw = GiftText.FindKeyword(toks[k].Name);
            if (kw.Pos >= 0) cand.Add(k);
        }
        // Gift-name texts are used as candidates only when no keyword text exists, and gift-name
        // images only when neither exists.
        if (cand.Count == 0 && names is not null)
        {
            for (var k = start; k < end; k++)
                if (IsText(k) && names.Has(toks[k].Name)) cand.Add(k);
            if (cand.Count == 0)
                for (var k = start; k < end; k++)
                    if (toks[k].Type == "image" && names.Has(toks[k].Name)) cand.Add(k);
        }

        var rows = new List<(List<string>, List<string>)>();
        // Each row begins right after the previous row's end. The giver's name and other tokens
        // before a candidate therefore fall into that candidate's row.
        var lo = start;
        for (var ci = 0; ci < cand.Count; ci++)
        {
            var cs = cand[ci];
            // A row never reaches the next candidate; the last row may run up to end.
            var hi = ci + 1 < cand.Count ? cand[ci + 1] : end;
            int ve = -1;
            var (kp, kl) = GiftText.FindKeyword(toks[cs].Name);
            // When text follows the keyword inside the same token, the gift is already named in
            // it. Only a count token directly after it can extend the row.
            if (kp >= 0 && toks[cs].Name[(kp + kl)..].Trim().Length > 0)
            {
                if (cs + 1 < hi && IsText(cs + 1) && GiftText.IsCountToken(toks[cs + 1].Name)) ve = cs + 1;
            }
            else
            {
                // Otherwise the row ends at the last count token before the next candidate.
                // Example: candidate 5, next candidate 9, count token at 7 gives ve = 7, and the
                // next row starts at 8.
                for (var k = hi - 1; k > cs; k--) if (IsText(k) && GiftText.IsCountToken(toks[k].Name)) { ve = k; break; }
                // The extra fallbacks apply only to keyword candidates. Gift-name candidates
                // without a count end on themselves.
                if (ve < 0 && kp >= 0)
                {
                    for (var k = cs + 1; k < hi; k++) if (IsText(k) && names?.Has(toks[k].Name) == true) { ve = k; break; }
                    if (ve < 0 && names is not null) for (var k = cs + 1; k < hi; k++) if (toks[k].Type == "image" && names.Has(toks[k].Name)) { ve = k; break; }
                    if (ve < 0) for (var k = cs + 1; k < hi; k++) if (IsText(k)) { ve = k; break; }
                    if (ve < 0) for (var k = cs + 1; k < hi; k++) if (toks[k].Type == "image") { ve = k; break; }
                }
            }
            // If nothing qualifies, the row ends at the candidate token itself.
            if (ve < 0) ve = cs;
            List<string> texts = new();
            List<string> images = new();
            for (var k = lo; k <= ve; k++)
            {
                if (IsStopMarker(toks[k])) continue; // 边界触点不收进行里
                if (IsText(k)) texts.Add(toks[k].Name); else images.Add(toks[k].Name);
            }
            rows.Add((texts, images));
            lo = ve + 1;
        }
        return rows;
    }

    /// <summary>按容器定行：每个锚点向上爬，直到它前面已有文字且父节点不止一个孩子，
    /// 或再上一层会出区段、会含别的锚点为止；同一容器只收一次。</summary>
    private static List<(List<string> Texts, List<string> Images)> ByContainer(GiftNode section, GiftNames? names)
    {
        List<GiftNode> anchors = Anchors(section, null);
        if (anchors.Count == 0 && names is not null) anchors = Anchors(section, names);
        List<(List<string> Texts, List<string> Images)> rows = new();
        HashSet<int> seen = new();
        foreach (GiftNode a in anchors)
        {
            GiftNode best = a;
            GiftNode cur = a;
            for (;;)
            {
                // A level counts as a row container once its parent has siblings for it, or once
                // it is the section or the root.
                var isTop   = cur.Parent is null || cur == section || cur.Parent.Kids.Count >= 2;
                var beforeT = HasTextBefore(cur, a);
                if (beforeT && isTop) { best = cur; break; }
                var up = cur.Parent;
                // The climb also stops before leaving the section or taking in a second anchor, so
                // two gifts never share a container.
                if (up is null || !section.Contains(up)
                    || anchors.Any(o => o != a && up.Contains(o))) { best = cur; break; }
                cur = up;
            }
            // Anchors that climb to the same container, matched by Id, produce only one row.
            if (!seen.Add(best.Id)) continue;
            var texts  = best.Walk().Where(n => n.Type == "text"  && n.Name.Length > 0).Select(n => n.Name).ToList();
            var images = best.Walk().Where(n => n.Type == "image" && n.Name.Length > 0).Select(n => n.Name).ToList();
            rows.Add((texts, images));
        }
        return rows;
    }

    private static bool HasTextBefore(GiftNode node, GiftNode anchor)
    {
        foreach (var n in node.Walk())
        {
            // On reaching the anchor itself, the result is true only when its keyword is not at
            // position 0, meaning the same text holds something before the keyword.
            if (n == anchor) return GiftText.FindKeyword(n.Name).Pos > 0;
            // Any earlier non-empty text that is not a clock reading counts as the giver's text.
            if (n.Type == "text" && n.Name.Length > 0 && !GiftText.IsClock(n.Name))
                return true;
        }
        return false;
    }

    /// <summary>区段里是否已有 placeholder 文本。</summary>
    public static bool ShowsPlaceholder(GiftNode section) => section.Walk().Any(n => n.Type == "text" && GiftText.IsPlaceholder(n.Name));
}
