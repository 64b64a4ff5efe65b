using System;
using System.Collections.Generic;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Describes a font for which a replacement is sought.
/// </summary>
public sealed record PdfFontRequest(
    string Name,
    bool IsBold,
    bool IsItalic,
    bool IsSerif,
    bool IsFixedPitch,
    bool IsSymbolic)
{
    /// <summary>The character collection of the font, if any.</summary>
    public string? CharacterCollection { get; init; }

    /// <summary>The family part of <see cref="Name"/> — the text before the first hyphen or comma,
    /// trailing "MT" dropped.</summary>
    public string Family
    {
        get
        {
            // The check is dash > 0, so a name starting with a hyphen or comma is kept whole.
            int dash = Name.IndexOfAny(['-', ',']);
            string family = dash > 0 ? Name[..dash] : Name;
            // "ArialMT,Bold" gives "ArialMT" and then "Arial"; a family that is exactly "MT" is
            // left as is.
            return family.EndsWith("MT", StringComparison.Ordinal) && family.Length > 2 ? family[..^2] : family;
        }
    }
}

/// <summary>Options for fixing fonts.</summary>
public sealed record PdfFontFixOptions
{
    /// <summary>The shared default options.</summary>
    public static PdfFontFixOptions Default { get; } = new();

    /// <summary>Ignore embedding restrictions on source fonts.</summary>
    public bool IgnoreEmbeddingRestrictions { get; init; }

    /// <summary>Subset the replacement font. True by default.</summary>
    public bool Subset { get; init; } = true;

    /// <summary>Emit the replacement as a bare CFF font instead of an OpenType binary.</summary>
    public bool BareCff { get; init; }

    /// <summary>Write a CIDSet entry where a subset is emitted.</summary>
    internal bool WriteCidSet { get; init; }
}

/// <summary>Outcome of fixing fonts.</summary>
public sealed class PdfFontFixResult
{
    internal PdfFontFixResult(IReadOnlyList<string> changes, IReadOnlyList<string> problems)
    {
        Changes = changes;
        Problems = problems;
    }

    /// <summary>What was changed.</summary>
    public IReadOnlyList<string> Changes { get; }

    /// <summary>Unresolved font problems.</summary>
    public IReadOnlyList<string> Problems { get; }
}
