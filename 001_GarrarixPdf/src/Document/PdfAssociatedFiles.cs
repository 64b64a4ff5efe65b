using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// The associated files (<c>/AF</c>) of the document or of one object — an array acting as
/// a set, read and written in place on its owner dictionary.
/// </summary>
public sealed class PdfAssociatedFiles : IReadOnlyList<PdfAttachment>
{
    private readonly PdfDocument _document;

    internal PdfAssociatedFiles(PdfDocument document, PdfDictionary owner)
    {
        _document = document;
        Owner = owner;
    }

    /// <summary>The dictionary whose <c>/AF</c> this is.</summary>
    public PdfDictionary Owner { get; }

    /// <inheritdoc />
    public int Count => Items().Count;

    /// <inheritdoc />
    public PdfAttachment this[int index] => Items()[index];

    /// <summary>
    /// Writes a file into the document, adds it to this object's <c>/AF</c> and returns it.
    /// </summary>
    public PdfAttachment Add(Attachment attachment)
    {
        PdfReference specification = AttachmentWriter.Write(_document, attachment);
        AttachmentWriter.Guard(_document, specification);
        // /AF is changed in place on Owner. The reference just written is the one the returned
        // attachment wraps.
        PdfAttachmentCollection.AddToArray(Owner, AttachmentNames.AF, specification, true);
        return _document.Attachments.Create(null, specification, null)!;
    }

    /// <summary>
    /// As <see cref="Add(Attachment)"/>, writing the file asynchronously.
    /// </summary>
    public async ValueTask<PdfAttachment> AddAsync(Attachment attachment,
        CancellationToken cancellationToken = default)
    {
        PdfReference specification = await AttachmentWriter.WriteAsync(_document, attachment,
            cancellationToken).ConfigureAwait(false);
        AttachmentWriter.Guard(_document, specification);
        PdfAttachmentCollection.AddToArray(Owner, AttachmentNames.AF, specification, true);
        return _document.Attachments.Create(null, specification, null)!;
    }

    /// <summary>
    /// Adds a file this document already holds as an indirect object — one stream, several places.
    /// </summary>
    public void Add(PdfAttachment attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        // A reference from another document would name an unrelated object here, and a direct
        // specification has no reference to share.
        if (!ReferenceEquals(attachment.Document, _document) || attachment.Reference is not { } reference)
            throw new ArgumentException(
                "Only a file of this document whose specification is an indirect object can be shared.",
                nameof(attachment));
        PdfAttachmentCollection.AddToArray(Owner, AttachmentNames.AF, reference, true);
    }

    /// <summary>Removes a file from <c>/AF</c>.</summary>
    public bool Remove(PdfAttachment attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        // Matches by the attachment's identity, so every place sharing the file keeps its own
        // entry.
        return PdfAttachmentCollection.RemoveFromArray(Owner, AttachmentNames.AF,
            PdfAttachmentCollection.Identity(attachment));
    }

    /// <inheritdoc />
    public IEnumerator<PdfAttachment> GetEnumerator() => Items().GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Rebuilt from /AF on every call, so Count and the indexer always see its current contents.
    /// </summary>
    private List<PdfAttachment> Items()
    {
        List<PdfAttachment> items = [];
        // Entries that Create cannot turn into an attachment are skipped, so Count can be less
        // than the length of /AF.
        foreach (PdfObject entry in PdfAttachmentCollection.Array(Owner, AttachmentNames.AF))
            if (_document.Attachments.Create(null, entry, null) is { } attachment)
                items.Add(attachment);
        return items;
    }
}
