namespace Garrarix.Pdf.Extract.Encodings;

/// <summary>
/// The built-in encodings a simple font's codes can be read by. The numbers are the order of the
/// encoding tables in the glyph table resource.
/// </summary>
internal enum BaseEncoding
{
    /// <summary>Adobe's StandardEncoding, the built-in encoding of most Type 1 fonts.</summary>
    Standard = 0,

    /// <summary>MacRomanEncoding.</summary>
    MacRoman = 1,

    /// <summary>WinAnsiEncoding, Windows code page 1252.</summary>
    WinAnsi = 2,

    /// <summary>The built-in encoding of the Symbol font.</summary>
    Symbol = 3,

    /// <summary>The built-in encoding of the ZapfDingbats font.</summary>
    ZapfDingbats = 4
}
