namespace Garrarix.Pdf.Writing;

/// <summary>An object written by an incremental save, with where it landed.</summary>
/// <param name="Number">The object number.</param>
/// <param name="Generation">The generation; 0 for every object a save writes.</param>
/// <param name="Offset">The byte offset of the object's <c>N 0 obj</c> line in the saved file.</param>
/// <param name="Length">The length of the whole <c>N 0 obj</c> … <c>endobj</c> block in bytes.</param>
/// <param name="Structural">
/// <see langword="true"/> for an object a tool that cannot read object streams needs to find the document at all: the
/// catalog, the page tree, the pages themselves, and a new page's contents.
/// </param>
internal readonly record struct StoredSpan(int Number, int Generation, long Offset, int Length, bool Structural);
