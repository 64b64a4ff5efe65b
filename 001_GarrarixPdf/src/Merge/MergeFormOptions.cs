using System;
using System.Collections.Generic;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Merge;

/// <summary>How an AcroForm is filled for each record.</summary>
public sealed record MergeFormOptions
{
    /// <summary>
    /// With the empty default, every form field reads the record field of the same name. A supplied
    /// map looks names up with its own comparer.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> fieldMap = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// False by default, which keeps the fields interactive in the output.
    /// </summary>
    private readonly bool flatten;
    private readonly PdfLimits limits;
    /// <summary>
    /// Maps a form field name (an alias is accepted) to a record field. Without an entry, the
    /// record field has the same name as the form field.
    /// </summary>
    public IReadOnlyDictionary<string, string> FieldMap { get => fieldMap; init => fieldMap = value; }
    /// <summary>Whether the interactive fields are flattened into the page content.</summary>
    public bool Flatten { get => flatten; init => flatten = value; }
    /// <summary>The PDF limits applied while reading the source, and for its decoded objects.</summary>
    public PdfLimits Limits { get => limits; init => limits = value; }
    /// <summary>The defaults.</summary>
    public static MergeFormOptions Default { get; } = new();
}
