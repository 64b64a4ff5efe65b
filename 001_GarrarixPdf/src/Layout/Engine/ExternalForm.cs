using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>A form a page paints that its own content does not describe.</summary>
internal abstract record ExternalForm
{
    /// <summary>
    /// Returning false adds no members and no separator before those a derived record prints.
    /// </summary>
    protected virtual bool PrintMembers(System.Text.StringBuilder builder) => false;
}

/// <summary>A page of another document, painted through the given matrix.</summary>
internal sealed record ImportedForm(string Source, int PageNumber, PdfMatrix Matrix) : ExternalForm;

/// <summary>A group drawn on a canvas of its own, with the dictionary it is written with.</summary>
internal sealed record GroupForm(PdfCanvas Canvas, PdfDictionary Raw) : ExternalForm;
