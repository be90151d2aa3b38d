/*
 * Tests the gift pipeline on UI trees built from indented outlines. GiftLocate finds the gift
 * section and cuts it into rows of texts and images, and GiftParser turns each row into a GiftRow,
 * with ids taken from an optional GiftNames table. GiftTracker compares each read with what it has
 * already seen and emits only new or grown gifts, which FeedWriter writes as "gift" lines.
 * Separate tests cover the GiftText recognisers, loading the name table and GiftShape's masked
 * outlines.
 */
using System.Text;
using System.Text.Json;
using QuaveRel.Core;
using QuaveRel.Feed;

namespace QuaveRel.Tests;

public class GiftTests
{
    /// <summary>
    /// Builds a tree from an outline, one node a line: two spaces of indent a level, the type, then
    /// the name. Ids are given in pre-order, as UI Automation's reader gives them.
    /// </summary>
    internal static GiftNode Tree(string outline)
    {
        var stack = new List<GiftNode>();
        var id = 0;
        foreach (var line in outline.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Every two leading spaces add one level, so "    text x" sits at depth 2.
            var depth = (line.Length - line.TrimStart().Length) / 2;
            var parts = line.Trim().Split(' ', 2);
            // The parent is the nearest node one level up on the stack. Each line may be at most
            // one level deeper than the line before it, or stack[depth − 1] does not exist.
            var node = new GiftNode(id++, parts[0], parts.Length > 1 ? parts[1] : "", "", depth > 0 ? stack[depth - 1] : null);
            // Cutting the stack back to the node's depth keeps it holding exactly the chain of
            // ancestors of the line being read.
            if (stack.Count > depth) stack.RemoveRange(depth, stack.Count - depth);
            stack.Add(node);
        }
        // The first line must sit at depth 0; its node stays at the bottom of the stack as the
        // root.
        return stack[0];
    }

    /// <summary>
    /// A live page: the header text, a list container with one row container per gift (clock, user,
    /// keyword, gift, count), any extra rows added at the end of that list, then a comment section
    /// and an edit box.
    /// </summary>
    private static string Live(params string[] extraRows) => """
        other
          other
            text 礼物消息
          other
            other
              text 12:03
              text Alice
              text 送出了
              text 玫瑰
              text x3
            other
              text Bob
              text 送给主播
              text 小心心
              text ×2
        """ + string.Concat(extraRows) + """

          other
            text 评论
            text Carol: hi
          edit 说点什么
        """;

    /// <summary>
    /// The leading blank line supplies the newline after the last row of Live, and the indent
    /// places Eve as a third row in the same list.
    /// </summary>
    private const string EveRow = """

            other
              text 12:05
              text Eve
              text 送出了
              text 玫瑰
              text x1
        """;

    /// <summary>
    /// The blank entry is expected to be skipped, and a tab works as a separator for the id as well
    /// as a space.
    /// </summary>
    private static GiftNames Names() => new(["玫瑰 12", "小心心", "  ", "棒棒糖\t7"]);

    /// <summary>
    /// Nodes that do not parse as a row come back null, and OfType drops them.
    /// </summary>
    private static List<GiftRow> Read(GiftNode root, GiftNames? names)
    {
        var found = GiftLocate.Find(root, names)!;
        return GiftLocate.Rows(found.Section, names, found.Slice)
            .Select(r => GiftParser.Parse(r.Texts, r.Images, names)).OfType<GiftRow>().ToList();
    }

    [Fact]
    public void ALiveGiftListBecomesGiftLinesOnTheFeed()
    {
        var names = Names();
        var found = GiftLocate.Find(Tree(Live()), names)!;
        // Each row has its own container, so no flat slicing is needed.
        Assert.Equal(("header+list", false), (found.How, found.Slice));
        var tracker = new GiftTracker();
        // Rebase marks the current rows as already seen, so pushing the same read again yields no
        // events.
        tracker.Rebase(Read(Tree(Live()), names));
        Assert.Empty(tracker.Push(Read(Tree(Live()), names), 1000));
        var output = new MemoryStream();
        var writer = new FeedWriter(output);
        // Only Eve's appended row is new. Her gift takes the id 12 from the name table, with a
        // count of 1 and repeat false.
        foreach (var e in tracker.Push(Read(Tree(Live(EveRow)), names), 2000)) writer.Gift(e);
        var line = JsonDocument.Parse(Encoding.UTF8.GetString(output.ToArray())).RootElement;
        Assert.Equal(("gift", "Eve", "玫瑰", 12, 1, false), (line.GetProperty("t").GetString(), line.GetProperty("user").GetString(),
            line.GetProperty("giftName").GetString(), line.GetProperty("giftId").GetInt32(), line.GetProperty("count").GetInt32(), line.GetProperty("repeat").GetBoolean()));
        // Without a name table the same rows still read, without gift ids.
        Assert.Equal([new GiftRow("Alice", "玫瑰", null, 3), new GiftRow("Bob", "小心心", null, 2)], Read(Tree(Live()), null));
    }

    [Fact]
    public void ANotLiveAreaShowsItsPlaceholderAndATreeWithoutAGiftAreaGivesNothing()
    {
        var notLive = Tree("""
            other
              other
                text 礼物消息
                text 暂无礼物消息
              edit
            """);
        var found = GiftLocate.Find(notLive)!;
        // The section is found through its placeholder text and gives no rows.
        Assert.StartsWith("placeholder", found.How);
        Assert.True(GiftLocate.ShowsPlaceholder(found.Section));
        Assert.Empty(GiftLocate.Rows(found.Section, null, found.Slice));
        // A tree with no header, keyword or listed name has no gift area, so Find returns null.
        Assert.Null(GiftLocate.Find(Tree("other\n  text hello\n  edit")));
    }

    [Fact]
    public void GiftNamesLoadFromAFileWithOptionalIds()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllLines(path, ["玫瑰 12", "", "小心心", "嘉年华\t3000"]);
            var names = GiftNames.Load(path);
            // The blank line is skipped, a name without an id gives a null id, and the empty name
            // is not in the table.
            Assert.Equal((true, 12, true, null, 3000, false), (names.Has("玫瑰"), names.IdOf("玫瑰"), names.Has("小心心"), names.IdOf("小心心"), names.IdOf("嘉年华"), names.Has("")));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void GiftTextRecognisesKeywordsCountsClocksHeadersAndPlaceholders()
    {
        // The result is the keyword's index and length: "Alice" takes 5 characters, so the
        // 3-character keyword starts at 5. For Bob the matched keyword is the 4 characters
        // starting at 3.
        Assert.Equal((5, 3), GiftText.FindKeyword("Alice送出了玫瑰"));
        Assert.Equal((3, 4), GiftText.FindKeyword("Bob送给主播玫瑰"));
        Assert.Equal((-1, 0), GiftText.FindKeyword("送礼物"));
        // A count is a marker, then an optional space, then digits. A bare marker, bare digits,
        // trailing text or leading text fail.
        Assert.All(new[] { "x3", "X 3", "×12", "*3", "✕2" }, t => Assert.True(GiftText.IsCountToken(t)));
        Assert.All(new[] { "x", "3", "x3y", "玫瑰x3" }, t => Assert.False(GiftText.IsCountToken(t)));
        // Full-width colons and a seconds field are accepted; a single-digit minute is not.
        Assert.True(GiftText.IsClock("12:03") && GiftText.IsClock("9：03：59"));
        Assert.False(GiftText.IsClock("12:3") || GiftText.IsClock("Alice"));
        Assert.True(GiftText.IsHeader("礼物") && GiftText.IsHeader("礼物(12)"));
        // Extra text after the header word stops it from being a header, but a parenthesised count
        // does not.
        Assert.False(GiftText.IsHeader("礼物已关闭"));
        Assert.True(GiftText.IsPlaceholder("还没有人送礼物"));
        Assert.False(GiftText.IsPlaceholder("暂无评论"));
    }

    [Fact]
    public void ParserReadsEachRowShape()
    {
        var names = Names();
        // The user and the gift are split around a keyword inside one text. A row without a count
        // token counts 1.
        Assert.Equal(new GiftRow("Bob", "小心心", null, 1), GiftParser.Parse(["Bob送给主播小心心"], [], null));
        Assert.Equal(new GiftRow("Dave", "棒棒糖", 7, 5), GiftParser.Parse(["Dave 赠送 棒棒糖 x5"], [], names));
        // A clock before the keyword is not the giver.
        Assert.Equal(new GiftRow("", "玫瑰", null, 1), GiftParser.Parse(["12:03", "送出了", "玫瑰"], [], null));
        // When no text follows the keyword, the gift comes from the row's images; only the listed
        // name is used, and the other image is passed over.
        Assert.Equal(new GiftRow("Alice", "玫瑰", 12, 2), GiftParser.Parse(["Alice", "送出了", "x2"], ["头像", "玫瑰"], names));
        Assert.Null(GiftParser.Parse(["Alice", "送出了"], [], null));
        // Without a keyword only the name table says which text is the gift.
        Assert.Equal(new GiftRow("Alice", "玫瑰", 12, 2), GiftParser.Parse(["Alice", "玫瑰", "x2"], [], names));
        Assert.Null(GiftParser.Parse(["Alice", "玫瑰", "x2"], [], null));
        // With only an image and the name table, the image supplies the gift and the single text
        // supplies the user.
        Assert.Equal(new GiftRow("Eve", "小心心", null, 1), GiftParser.Parse(["Eve"], ["小心心"], names));
    }

    [Fact]
    public void LocateCutsFlatRowsByTokensWhenContainersCannotHoldThem()
    {
        var flat = Tree("""
            other
              other
                text 礼物消息
                text Alice
                text 送出了
                text 玫瑰
                text x3
                text Bob
                text 送出了
                text 小心心
              edit
            """);
        // All tokens are siblings under one section, so rows are cut at the keyword tokens; Bob's
        // row has no count and counts 1.
        var found = GiftLocate.Find(flat)!;
        Assert.Equal("header", found.How);
        Assert.Equal([new GiftRow("Alice", "玫瑰", null, 3), new GiftRow("Bob", "小心心", null, 1)], Read(flat, null));
        // Without a header the keyword anchors choose the section they share.
        var keywordOnly = Tree("other\n  other\n    other\n      text Alice送出了玫瑰\n    other\n      text Bob送出了小心心\n  edit");
        // Ids run in pre-order, so id 1 is the first child of the root, which holds both keyword
        // rows.
        Assert.Equal(("keyword", 1), (GiftLocate.Find(keywordOnly)!.How, GiftLocate.Find(keywordOnly)!.Section.Id));
        // Gift names are anchors only when no keyword exists.
        var named = Tree("other\n  other\n    text Alice\n    text 玫瑰\n  edit");
        Assert.Null(GiftLocate.Find(named));
        Assert.Equal("names", GiftLocate.Find(named, Names())!.How);
    }

    [Fact]
    public void TrackerReportsNewRowsFoldsAGrowingComboAndIgnoresARepaint()
    {
        var tracker = new GiftTracker();
        GiftRow alice = new("Alice", "玫瑰", 12, 3), bob = new("Bob", "小心心", null, 2);
        // Without a prior Rebase, the first push only sets the baseline and emits nothing.
        Assert.Empty(tracker.Push([alice, bob], 0));
        var eve = new GiftRow("Eve", "玫瑰", 12, 1);
        var added = tracker.Push([alice, bob, eve], 100);
        Assert.Equal(("Eve", 1, 1, false), (added.Single().User, added[0].Count, added[0].Total, added[0].Repeat));
        var grown = tracker.Push([alice, bob, eve with { Count = 4 }], 200).Single();
        // A count that grows from 1 to 4 is reported as an increase of 3 with a running total of
        // 4. It keeps the combo id of Eve's first event and is marked as a repeat.
        Assert.Equal(("Eve", 3, 4, added[0].Combo, true), (grown.User, grown.Count, grown.Total, grown.Combo, grown.Repeat));
        // A garbled read that shares no edge repaints rows already seen: nothing new.
        Assert.Empty(tracker.Push([bob], 300));
        // Empty reads that forget the table, then the same table again: still nothing new.
        for (var i = 0; i < GiftTracker.EmptyClears; i++) Assert.Empty(tracker.Push([], 400));
        Assert.Empty(tracker.Push([alice, bob, eve with { Count = 4 }], 500));
        // Only two events were ever issued, so the repainted and re-read tables added nothing.
        Assert.Equal(2, tracker.Seq);
    }

    [Fact]
    public void AComboFirstSeenPartwayCountsItsNextRowFromTheRowsCount()
    {
        var tracker = new GiftTracker();
        var hank = new GiftRow("Hank", "玫瑰", null, 3);
        tracker.Rebase([hank]);
        var grown = tracker.Push([hank with { Count = 4 }], 1000).Single();
        // Hank was already at 3 when rebased, so growing to 4 counts 1 and the total also starts
        // at 1.
        Assert.Equal((1, 1), (grown.Count, grown.Total));
        var next = tracker.Push([hank with { Count = 4 }, hank with { Count = 6 }], 1400).Single();
        // The new row at 6, placed after the row at 4, continues the same combo: 6 − 4 = 2 added,
        // for a total of 1 + 2 = 3.
        Assert.Equal((2, 3, grown.Combo, true), (next.Count, next.Total, next.Combo, next.Repeat));
    }

    [Fact]
    public void ShapeMasksPersonalTextAndOutlinesTheTree()
    {
        // Text that is neither a keyword, a listed name nor a header is replaced by its character
        // count: "Alice" becomes a 5-character mask.
        Assert.Equal("‹5字›送出了x3", GiftShape.Mask("Alice送出了x3"));
        Assert.Equal("玫瑰", GiftShape.Mask("玫瑰", Names()));
        Assert.Equal("礼物消息", GiftShape.Mask("礼物消息"));
        // Each line gives the node type, its child count in brackets and any masked text in corner
        // quotes; maxLines cuts the outline after that many lines.
        Assert.Equal("other [2]\n  text 「‹5字›」\n  edit\n", GiftShape.Describe(Tree("other\n  text Alice\n  edit")));
        Assert.Equal("other [2]\n", GiftShape.Describe(Tree("other\n  text Alice\n  edit"), maxLines: 1));
    }
}
