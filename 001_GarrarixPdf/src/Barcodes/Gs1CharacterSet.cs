namespace Garrarix.Pdf.Barcodes;

/// <summary>The character sets a GS1 application identifier's data may be drawn from.</summary>
public enum Gs1CharacterSet
{
    /// <summary>Digits only.</summary>
    Numeric,

    /// <summary>GS1 AI encodable character set 82, the invariant part of ISO/IEC 646.</summary>
    Cset82,

    /// <summary>GS1 AI encodable character set 39: digits, upper-case letters and # - /.</summary>
    Cset39,

    /// <summary>The file-safe base64 alphabet, with = as padding.</summary>
    Cset64,
}
