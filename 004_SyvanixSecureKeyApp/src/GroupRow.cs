using Avalonia;
using Syvanix.SecureKey.Core;

namespace Syvanix.SecureKey.App;

public sealed class GroupRow
{
    public VaultGroup Group { get; set; } = default!;
    public string Name => Group.Name;
    public int Count => Group.Count;
    /// <summary>
    /// Each depth level indents 14 pixels, so depth 3 gives a left margin of 42.
    /// </summary>
    public Thickness Indent => new(Group.Depth * 14, 0, 0, 0);
}

/// <summary>Move dialog target choice. A flat record, never the tree node.</summary>
public sealed class GroupChoice
{
    public VaultGroup Group { get; set; } = default!;
    public string Label { get; set; } = default!;
    /// <summary>
    /// Returning Label lets a list display the choice without a template.
    /// </summary>
    public override string ToString() => Label;
}
