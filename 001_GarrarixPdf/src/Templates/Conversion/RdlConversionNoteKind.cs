namespace Garrarix.Pdf.Templates.Conversion;

/// <summary>What a conversion note reports about a part of the report definition.</summary>
public enum RdlConversionNoteKind
{
    /// <summary>The part is converted, but only approximately.</summary>
    Approximated,
    /// <summary>The part is not converted.</summary>
    NotConverted,
}
