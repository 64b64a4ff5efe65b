namespace Garrarix.Pdf.Layout.Letters;

/// <summary>How a letter is folded for its envelope.</summary>
public enum EnvelopeFold
{
    /// <summary>Unfolded.</summary>
    Unfolded,
    /// <summary>Half.</summary>
    Half,
    /// <summary>First fold mark.</summary>
    FirstFoldMark,
}
