namespace Garrarix.Pdf.Barcodes;

/// <summary>The mode indicators of a QR Code data stream, valued as the four-bit indicator of the full symbols.</summary>
public enum QrMode
{
    /// <summary>The end of the data.</summary>
    Terminator = 0,

    /// <summary>Digits, three to ten bits.</summary>
    Numeric = 1,

    /// <summary>The 45 characters of the alphanumeric set, two to eleven bits.</summary>
    Alphanumeric = 2,

    /// <summary>The header of a symbol in a Structured Append set.</summary>
    StructuredAppend = 3,

    /// <summary>Eight-bit bytes.</summary>
    Byte = 4,

    /// <summary>FNC1 in the first position: the data is a GS1 element string.</summary>
    FnC1First = 5,

    /// <summary>An Extended Channel Interpretation assignment.</summary>
    Eci = 7,

    /// <summary>Shift JIS double-byte characters, thirteen bits each.</summary>
    Kanji = 8,

    /// <summary>FNC1 in the second position: the data follows an industry's own application identifiers.</summary>
    FnC1Second = 9,
}
