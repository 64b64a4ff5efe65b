namespace Garrarix.Pdf.Designer.ViewModels;

using Garrarix.Pdf.Designer.Services;

/// <summary>
/// One of the plus buttons that grow a laid-out table, on the document stage.
/// </summary>
public sealed record TableAddButton(PageBox Box, bool IsRow)
{
    /// <summary>What the button's tooltip and automation name say.</summary>
    public string Label => IsRow ? "Insert a row below" : "Insert a column right";
    /// <summary>
    /// Where the button is drawn, in the document's own units: on the table's right edge for a
    /// column (vertically centred), on its bottom edge for a row (horizontally centred).
    /// </summary>
    public (double X, double Y) Center => IsRow
        ? (Box.X + Box.Width / 2, Box.Y + Box.Height)
        : (Box.X + Box.Width, Box.Y + Box.Height / 2);
}
