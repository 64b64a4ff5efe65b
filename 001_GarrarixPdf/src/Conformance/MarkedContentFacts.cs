using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// What one pass over a content stream learns about marked content - the tagging a
/// real object lands in and the artifacts it contains - for the rules that join it
/// against <c>StructElem</c>, which no content stream records about itself.
/// </summary>
internal sealed class MarkedContentFacts
{
    public string Untagged { get; set; }

    public PdfStream UntaggedForm { get; set; }

    /// <summary>Every MCID any BDC in the page names - what the tree must reach back down to.</summary>
    public HashSet<int> Mcids { get; } = new HashSet<int>();

    /// <summary>Every form drawn between tagged content, and the MCID containing it.</summary>
    public List<(PdfStream Content, int Mcid, PdfStream Form)> DrawnForms { get; } = new List<(PdfStream, int, PdfStream)>();

    /// <summary>Every text-showing operation found with no language in effect.</summary>
    public HashSet<(PdfStream Content, int Index)> TextsWithoutLanguage { get; } = new HashSet<(PdfStream, int)>();

    /// <summary>
    /// One entry per form, in the order added.
    /// </summary>
    public List<StructuredFormFacts> Forms { get; } = new List<StructuredFormFacts>();

    /// <summary>
    /// Null stands for nothing recorded. A single int can hold only one occurrence, and setting it
    /// again overwrites the earlier one.
    /// </summary>
    public int? TaggedInArtifact { get; set; }

    /// <summary>
    /// Same shape as TaggedInArtifact: null or one recorded value.
    /// </summary>
    public int? ArtifactInTagged { get; set; }
}
