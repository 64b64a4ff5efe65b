using System;

namespace Garrarix.Pdf.Conformance;

/// <summary>PDF/A-1 to -4: an archival profile of a <see cref="PdfVersion"/> document.</summary>
public sealed class PdfAConformance : ConformanceStandard, IEquatable<PdfAConformance>
{
    /// <summary>
    /// Neither argument is checked. Level must already be lower case: the level tests compare
    /// against lower-case letters, so 'A' would name the document PDF/A-1A yet report no tagging or
    /// Unicode requirement. A part outside 1 to 4 falls to the PDF 1.7 version and to part 2's
    /// clauses.
    /// </summary>
    internal PdfAConformance(int part, char? level)
    {
        Part = part;
        Level = level;
        // Part 2 with level 'b' gives "PDF/A-2b", and its metadata value is "B". With a null level
        // the name is "PDF/A-2".
        Name = level is { } precise ? $"PDF/A-{part}{precise}" : $"PDF/A-{part}";
    }

    /// <summary>The ISO 19005 part: 1, 2, 3 or 4.</summary>
    public int Part { get; }

    /// <summary>The conformance level in lower case, such as 'a', 'b', 'u' or 'f'. Null is an unspecified level.</summary>
    public char? Level { get; }

    /// <inheritdoc />
    public override string Name { get; }

    /// <summary>The PDF version the part is defined against.</summary>
    public PdfVersion Version => Part switch
    {
        1 => PdfVersion.Pdf14,
        4 => PdfVersion.Pdf20,
        _ => PdfVersion.Pdf17,
    };

    /// <summary>True only for level A, which requires a tagged structure tree.</summary>
    public bool RequiresTagging => Level == 'a';

    /// <summary>True for level A and U, which require every character to map to Unicode.</summary>
    public bool RequiresUnicode => Level is 'a' or 'u';

    /// <summary>The level as written in the metadata, in upper case.</summary>
    /// <remarks>Null where the level is unspecified.</remarks>
    public string? ConformanceValue => Level is { } level ? char.ToUpperInvariant(level).ToString() : null;

    /// <summary>True only where the part actually permits embedded files.</summary>
    /// <remarks>Part 1 forbids them, and describing it as permitting them would let a conversion refuse to
    /// remove them, which would hide the change rather than tell the truth.</remarks>
    internal bool AllowsEmbeddedFiles => Part > 1;

    /// <summary>True where any embedded file is permitted rather than only an associated one.</summary>
    internal bool AllowsAnyEmbeddedFile => Part == 3 || (Part == 4 && Level == 'f');

    /// <summary>True where an embedded file's relationship to the document must be declared.</summary>
    internal bool RequiresAssociatedFiles => Part >= 3;

    /// <summary>True if the two are the same part and level.</summary>
    public static bool operator ==(PdfAConformance? left, PdfAConformance? right)
        => Equals(left, right);

    /// <summary>True if the two are not the same part and level.</summary>
    public static bool operator !=(PdfAConformance? left, PdfAConformance? right) => !Equals(left, right);

    /// <summary>True if the other is the same part and level.</summary>
    public bool Equals(PdfAConformance? other)
        => other is not null && other.Part == Part && other.Level == Level;

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as PdfAConformance);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Part, Level);

    /// <summary>The clause that applies to this part: part 1's, part 4's, or part 2's for parts 2 and 3.</summary>
    internal string Clause(string part1, string part2, string part4)
        => Part switch { 1 => part1, 4 => part4, _ => part2 };

    internal override void Check(ValidationRun run)
    {
        // A trimmed build has no implementation to reach, so the refusal is to support, not to find.
        if (!PdfAConversionFeature.IsSupported)
        {
            // Throws instead of adding to the run, so a build without the layer never gives a
            // verdict on the document.
            throw PdfAConversionFeature.Unavailable();
        }

        // Reached only when the switch allows it. With the switch set false, trimming can treat
        // IsSupported as constant and drop this call and the rules behind it.
        PdfARules.Check(run, this);
    }
}

/// <summary>Whether this build carries the PDF/A implementation.</summary>
/// <remarks>One switch for everything the archival layer adds, so a trimmed build that omits it still names
/// every fact the core offers. The unavailable state is distinct from a defect: asking for a capability a
/// build cannot perform is not a result about the document.</remarks>
internal static class PdfAConversionFeature
{
    /// <summary>The runtime switch name, as it appears in error messages.</summary>
    internal const string SwitchName = "Garrarix.Pdf.PdfAConversion";

    /// <summary>Gets whether the implementation is present; true unless the switch is set to false.</summary>
    [System.Diagnostics.CodeAnalysis.FeatureSwitchDefinition(SwitchName)]
    internal static bool IsSupported
        => !AppContext.TryGetSwitch(SwitchName, out var enabled) || enabled;

    /// <summary>A refusal to convert, naming the switch so the fix is evident rather than hidden.</summary>
    internal static FeatureUnavailableException Unavailable()
        => new(SwitchName, "The PDF/A conversion and its checks");
}
