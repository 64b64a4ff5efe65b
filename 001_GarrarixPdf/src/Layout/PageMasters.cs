namespace Garrarix.Pdf.Layout;

/// <summary>
/// The names of the page masters for the default, first, left, right and last pages.
/// </summary>
public sealed record PageMasters
{
    /// <summary>The master for an ordinary page.</summary>
    public string? Default { get; init; }

    /// <summary>The first page's master.</summary>
    public string? First { get; init; }

    /// <summary>The master for a left page.</summary>
    public string? Left { get; init; }

    /// <summary>The master for a right page.</summary>
    public string? Right { get; init; }

    /// <summary>The last page's master.</summary>
    public string? Last { get; init; }
}
