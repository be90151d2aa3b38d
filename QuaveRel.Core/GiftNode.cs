/*
 * One node of an accessibility tree as the gift reader sees it: control type, name and class, with
 * its children and parent. Ids are pre-order indexes, so the tree's builder can keep a list of
 * live elements in the same order.
 */
namespace QuaveRel.Core;

public sealed class GiftNode
{
    private readonly List<GiftNode> kids = new();

    /// <summary>
    /// A node made with a parent joins the end of that parent's children, so building in pre-order
    /// keeps Ids and Walk in the same order.
    /// </summary>
    public GiftNode(int id, string type, string name = "", string @class = "", GiftNode? parent = null)
    {
        Id = id;
        Type = type;
        Name = name;
        Class = @class;
        Parent = parent;
        parent?.kids.Add(this);
    }

    public int Id { get; }
    /// <summary>"text", "image", "button", "edit", "hyperlink", or another control type name.</summary>
    public string Type { get; }
    public string Name { get; }
    public string Class { get; }
    public GiftNode? Parent { get; }
    public IReadOnlyList<GiftNode> Kids => kids;

    /// <summary>This node, then its descendants in pre-order.</summary>
    public IEnumerable<GiftNode> Walk()
    {
        var stack = new Stack<GiftNode>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            for (var k = node.kids.Count - 1; k >= 0; k--) stack.Push(node.kids[k]);
        }
    }

    /// <summary>True for this node itself and for any node below it.</summary>
    public bool Contains(GiftNode node)
    {
        for (GiftNode? n = node; n is not null; n = n.Parent)
            if (ReferenceEquals(n, this)) return true;
        return false;
    }
}
