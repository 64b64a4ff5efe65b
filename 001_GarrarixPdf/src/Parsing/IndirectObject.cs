using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Parsing;

/// <summary>
/// An object found by the whole-file scan: the parsed object and the bytes it
/// started at, so region-based work can know where an object belongs.
/// </summary>
internal readonly record struct IndirectObject(
    PdfObjectId Id,
    PdfObject Value,
    /// <summary>Where the number that starts <c>n g obj</c> is.</summary>
    int Start,
    /// <summary>The exclusive end of the object, after <c>endobj</c> where there is one.</summary>
    int End,
    /// <summary>Where the object value starts, after the header.</summary>
    int ValueStart,
    /// <summary>The exclusive end of the value; for a stream, where its data ends.</summary>
    int ValueEnd);
