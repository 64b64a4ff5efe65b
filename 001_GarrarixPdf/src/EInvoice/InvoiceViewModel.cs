using System.Collections.Generic;

namespace Garrarix.Pdf.EInvoice;

/// <summary>One attachment the view has decoded for embedding beside the drawing.</summary>
/// <param name="FileName">The attachment's filename.</param>
/// <param name="MimeType">The attachment's MIME type.</param>
/// <param name="Description">A short human description.</param>
/// <param name="Content">The decoded bytes.</param>
/// <param name="IsSource">Whether the bytes are the source XML itself.</param>
public sealed record InvoiceViewAttachment(
    string FileName,
    string MimeType,
    string Description,
    System.ReadOnlyMemory<byte> Content,
    bool IsSource);

/// <summary>One rendered invoice, words not yet put on a page.</summary>
/// <remarks>This is the comparison surface: <see cref="InvoiceView.ToHtml(Invoice, InvoiceViewOptions?)" /> and
/// the PDF both draw exactly these strings, so pinning the model pins both renderings. It carries no measures and
/// no coordinates.</remarks>
public sealed class InvoiceViewModel
{
    /// <summary>
    /// Internal, so code outside this assembly gets a model only through this assembly's members,
    /// such as InvoiceView.Describe.
    /// </summary>
    internal InvoiceViewModel(
        InvoiceViewLanguage language,
        string number,
        string title,
        string subtitle,
        IReadOnlyList<InvoiceViewSection> sections,
        IReadOnlyList<string> lineColumns,
        IReadOnlyList<IReadOnlyList<string>> lineRows,
        IReadOnlyList<InvoiceViewAttachment> attachments)
    {
        // The lists are stored as received, not copied, so the model stays fixed only while
        // whoever built them leaves them unchanged.
        Language = language;
        // The tag, footer and direction are looked up from the language rather than passed in, so
        // they always agree with Language.
        LanguageTag = InvoiceViewText.Tag(language);
        Number = number;
        Title = title;
        Subtitle = subtitle;
        Sections = sections;
        LineColumns = lineColumns;
        LineRows = lineRows;
        Attachments = attachments;
        Footer = InvoiceViewText.Get("footer", language);
        IsRightToLeft = InvoiceViewText.IsRightToLeft(language);
    }

    /// <summary>The resolved language of every word.</summary>
    public InvoiceViewLanguage Language { get; }

    /// <summary>The language's tag.</summary>
    public string LanguageTag { get; }

    /// <summary>Whether the rendering runs right-to-left, derived from the language.</summary>
    public bool IsRightToLeft { get; }

    /// <summary>The invoice number.</summary>
    public string Number { get; }

    /// <summary>The document title.</summary>
    public string Title { get; }

    /// <summary>The document subtitle.</summary>
    public string Subtitle { get; }

    /// <summary>The mapped terms, grouped.</summary>
    public IReadOnlyList<InvoiceViewSection> Sections { get; }

    /// <summary>The column headings of the invoice lines table.</summary>
    public IReadOnlyList<string> LineColumns { get; }

    /// <summary>The table's rows, one per line.</summary>
    public IReadOnlyList<IReadOnlyList<string>> LineRows { get; }

    /// <summary>The embedded attachments.</summary>
    public IReadOnlyList<InvoiceViewAttachment> Attachments { get; }

    /// <summary>The disclosure footer.</summary>
    public string Footer { get; }

    /// <summary>The document's issue date.</summary>
    internal System.DateOnly IssueDate { get; init; }
}
