namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// A piece of a line of vertical text: a run of characters that advance
/// together.
/// </summary>
/// <param name="Offset">Where the piece starts, from the top of the line.</param>
/// <param name="Advance">How much the piece advances the line.</param>
/// <param name="Text">The text of the piece.</param>
/// <param name="Style">How the characters in the piece are shown.</param>
/// <param name="Orientation">How the text runs in the line.</param>
/// <param name="Units">How many units the piece holds.</param>
internal sealed record VerticalPiece(
    double Offset, double Advance, string Text, TextStyle Style, VerticalOrientation Orientation, int Units = 1)
{
    /// <summary>Spacing added after each unit, beyond the letter spacing.</summary>
    public double Extra { get; init; }
}

/// <summary>One column of vertical text, as it is set and as it is drawn.</summary>
internal sealed record VerticalColumn(
    int Start, int End, int Next, IReadOnlyList<VerticalPiece> Pieces, double Length,
    double Pitch, bool Wrapped);
