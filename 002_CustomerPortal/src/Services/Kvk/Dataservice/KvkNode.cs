using System;
using System.Collections.Generic;
using System.Linq;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>Recursive node of the unified Dataservice response.</summary>
public sealed record KvkNode(
    string Name,
    string Value,
    List<KeyValuePair<string, string>> Attributes,
    List<KvkNode> Children)
{
    /// <summary>Yields every leaf (non-empty text or any attribute) as path → value.</summary>
    public IEnumerable<(string Path, string Value)> Leaves(string prefix = "")
    {
        // The root path is its bare name. Below it, names join as "A › B".
        var path = prefix.Length == 0 ? Name : $"{prefix} › {Name}";
        // Attribute rows come before the node's own text row.
        foreach (var (key, value) in Attributes)
            yield return ($"{path} @{key}", value);
        // The pattern also rejects null, so a node with no text gives no row of its own and shows
        // up only through its attributes and children.
        if (Value is { Length: > 0 })
            yield return (path, Value);
        // Rows are produced lazily, one recursion level per tree level.
        foreach (var child in Children)
            foreach (var row in child.Leaves(path))
                yield return row;
    }

    /// <summary>Number of decoded elements in this subtree (node + all children).</summary>
    public int Count => 1 + Children.Sum(c => c.Count);
}
