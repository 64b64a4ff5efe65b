namespace Garrarix.Pdf.Layout.Engine;

using System.Collections.Generic;
using Garrarix.Pdf.Text;

/// <summary>
/// Fields of the document information dictionary.
/// </summary>
/// <param name="Title">The document information dictionary's title, <c>null</c> for none.</param>
/// <param name="Author">The author.</param>
/// <param name="Subject">The subject.</param>
/// <param name="Keywords">The keywords.</param>
/// <param name="Creator">The creator's (application) name.</param>
/// <param name="Lang">The natural language of the document, or <c>null</c>.</param>
internal sealed record DocumentInfoSpec(string Title, string Author, string Subject, string Keywords, string Creator, string Lang)
{
    /// <summary>
    /// The title as spans, or <c>null</c> for none.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TextSpan> RichTitle { get; init; }
}
