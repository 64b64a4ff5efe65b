namespace Garrarix.Pdf.Templates;

/// <summary>How a value the data does not supply is rendered.</summary>
public enum MissingValueMode
{
    /// <summary>A missing value renders as nothing.</summary>
    Empty,
    /// <summary>A missing value renders as a marker naming the path it was read from, as in a preview.</summary>
    PlaceholderSubstitution,
}
