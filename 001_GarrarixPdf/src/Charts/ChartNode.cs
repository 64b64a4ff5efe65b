using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>One node of a tree chart (treemap, sunburst): a leaf carrying a <see cref="Value"/>, or a group of children.</summary>
public sealed class ChartNode
{
    /// <summary>The deepest tree level that is drawn.</summary>
    public const int MaxDepthDrawn = 6;

    /// <summary>A leaf with a finite <paramref name="value"/> (NaN leaves it out); <see cref="Total"/> is its value (zero when negative or NaN).</summary>
    public ChartNode(string name, double value, PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        Name = name;
        if (double.IsInfinity(value))
            throw new ArgumentException("A node value must be a finite number, or NaN to leave it out.", nameof(value));
        Value = value;
        Color = color;
        Children = [];
        // NaN > 0 is false, so NaN and negative leaves add nothing, and Total is never negative
        // anywhere in the tree.
        Total = Value > 0 ? Value : 0;
        Depth = 1;
    }

    /// <summary>A group of <paramref name="children"/> (must not contain null).</summary>
    public ChartNode(string name, IEnumerable<ChartNode> children, PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(children);
        Name = name;
        // Copied before the null check, so the sequence is enumerated only once and later changes
        // to it don't reach the node.
        Children = [.. children];
        if (Children.Any(static c => c is null))
            throw new ArgumentNullException(nameof(children), "A chart node has no null children.");
        Value = double.NaN;
        Color = color;
        Total = Children.Sum(static c => c.Total);
        // DefaultIfEmpty(0) stops Max from throwing on an empty group, which then gets depth 1
        // like a leaf.
        Depth = 1 + (Children.Select(static c => c.Depth).DefaultIfEmpty(0).Max());
    }

    /// <summary>Legend label.</summary>
    public string Name { get; }
    /// <summary>Leaf value; NaN for a group.</summary>
    public double Value { get; }
    /// <summary>An explicit fill color, or null.</summary>
    public PdfColor? Color { get; }
    /// <summary>The child nodes; empty for a leaf.</summary>
    public IReadOnlyList<ChartNode> Children { get; }
    /// <summary>The sum of the leaf values in the subtree (a leaf's own value counts as zero when negative or NaN).</summary>
    public double Total { get; }
    /// <summary>Tree height; a lone leaf (or an empty group) has depth 1.</summary>
    public int Depth { get; }
}
