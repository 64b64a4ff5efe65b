namespace Garrarix.Pdf.Layout.Letters;

/// <summary>How a letter is folded for its envelope; a window envelope takes it folded at the first fold mark unless it says otherwise.</summary>
public enum EnvelopeFold
{
    /// <summary>Folded at the first fold mark, the address panel outermost.</summary>
    FirstFoldMark,
    /// <summary>Folded in half.</summary>
    Half,
    /// <summary>Flat, not folded.</summary>
    Unfolded,
}
