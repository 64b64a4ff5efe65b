using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The elements of one tag, with the document they came from.
/// </summary>
/// <remarks>
/// <see cref="Document"/> and <see cref="Elements"/> are internal; a snapshot is consumed by the
/// designer and is never shown to anything outside this library.
/// </remarks>
public sealed class TagSnapshot
{
    /// <param name="tag">Non-<see langword="null"/> and non-blank.</param>
    /// <param name="document">Non-<see langword="null"/>; the elements are its children.</param>
    /// <param name="elements">Non-<see langword="null"/>; the matching elements, in document order.</param>
    internal TagSnapshot(string tag, AxtDocument document, IReadOnlyList<AxtElement> elements)
    {
        // The references are stored as given, without checks or copies, so the documented non-null
        // rules rest on the internal callers.
        this.Tag = tag;
        this.Document = document;
        this.Elements = elements;
    }

    /// <summary>Gets the tag the snapshot was captured from.</summary>
    /// <value>Non-<see langword="null"/> and non-blank.</value>
    public string Tag { get; }

    /// <summary>Gets the number of elements captured.</summary>
    /// <value>Non-negative.</value>
    public int Count => this.Elements.Count;

    internal AxtDocument Document { get; }

    /// <summary>
    /// These are the children of Document, so the list only has meaning together with that
    /// document. Count reads its length directly.
    /// </summary>
    internal IReadOnlyList<AxtElement> Elements { get; }
}
