using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
///     What a drag is pointing at, every time the pointer moves: the element,
///     where the drop would go relative to it, and the box on the page.
/// </summary>
public sealed record DropTarget(
    SourcePosition Element, DropPlacement Placement, PageBox Box)
{
    /// <summary>Why nothing will happen, or null when the drop is allowed.</summary>
    public string? Refusal { get; init; }

    /// <summary>What taking it will say it did.</summary>
    public string? Note { get; init; }

    /// <summary>True when there is no refusal.</summary>
    public bool IsAllowed => Refusal is null;

    /// <summary>Pointed at: a page and a point on it.</summary>
    public PagePoint? FixedAt { get; init; }
}
