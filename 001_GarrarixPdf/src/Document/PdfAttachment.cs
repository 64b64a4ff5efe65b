using System.IO;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A file a document carries, as it is stored: its file specification, what it says about the file, and the
/// embedded bytes when there are any. Get one from <see cref="PdfDocument.Attachments"/>.
/// </summary>
public sealed class PdfAttachment
{
    internal PdfAttachment(PdfDocument document, PdfDictionary specification, PdfReference? reference, string? key)
    {
        Document = document;
        Specification = specification;
        Reference = reference;
        Key = key;
    }

    /// <summary>The document that holds the file.</summary>
    public PdfDocument Document { get; }

    /// <summary>The file specification dictionary.</summary>
    public PdfDictionary Specification { get; }

    /// <summary>The reference of the file specification; <see langword="null"/> when it is stored
    /// inline.</summary>
    public PdfReference? Reference { get; }

    /// <summary>The file's key in the <c>/EmbeddedFiles</c> name tree; a portfolio's key carries its folder,
    /// <c>&lt;7&gt;</c> then the name. <see langword="null"/> for a file the tree does not list.</summary>
    public string? Key { get; }

    /// <summary>The portfolio folders, read once for every file of a listing.</summary>
    internal FolderIndex? Folders { get; init; }

    /// <summary>The embedded document this file was found in; <see langword="null"/> for a file of the
    /// document itself.</summary>
    public PdfAttachment? Container { get; internal init; }

    /// <summary>Where the document lists the file.</summary>
    public PdfAttachmentLocations Locations { get; internal set; }

    /// <summary>The zero-based index of the first page that lists the file, for a file a page, an
    /// annotation or a structure element lists.</summary>
    public int? PageIndex { get; internal set; }

    /// <summary>The file's name: <c>/UF</c>, else <c>/F</c>, else the name part of its key.</summary>
    public string Name =>
        Cos.Text(Specification.Get(AttachmentNames.UF))
        ?? Cos.Text(Specification.Get(AttachmentNames.F))
        ?? (Key is { } key ? PdfPortfolio.SplitKey(key)?.Name ?? key : string.Empty);

    /// <summary>The description (<c>/Desc</c>).</summary>
    public string? Description => Cos.Text(Specification.Get(AttachmentNames.Desc));

    /// <summary>How the file relates to the document (<c>/AFRelationship</c>);
    /// <see cref="AFRelationship.Unspecified"/> when missing or unknown.</summary>
    public AFRelationship Relationship =>
        Specification.GetName(AttachmentNames.AFRelationship)?.ToString() is { } name
        && Enum.TryParse<AFRelationship>(name, ignoreCase: false, out var relationship)
        && Enum.IsDefined(relationship)
            ? relationship
            : AFRelationship.Unspecified;

    /// <summary>The portfolio folder that holds the file; <see langword="null"/> at the root or outside a
    /// portfolio.</summary>
    public PdfPortfolioFolder? Folder =>
        Key is { } key && PdfPortfolio.SplitKey(key) is { } split
            ? (Folders ?? new FolderIndex(Document.Portfolio)).Find(split.FolderId)
            : null;

    /// <summary>The reference of the embedded file stream (<c>/EF</c>, <c>/UF</c> before <c>/F</c>).</summary>
    internal PdfReference? EmbeddedReference =>
        Embedded?.Get(AttachmentNames.UF) as PdfReference ?? Embedded?.Get(AttachmentNames.F) as PdfReference;

    /// <summary>The embedded file stream; <see langword="null"/> for a file that is only referred to.</summary>
    internal PdfStream? EmbeddedStream =>
        Embedded?.Get(AttachmentNames.UF)?.Resolve() as PdfStream ?? Embedded?.Get(AttachmentNames.F)?.Resolve() as PdfStream;

    /// <summary>Whether the bytes of the file are in the document.</summary>
    public bool IsEmbedded => EmbeddedStream is not null;

    /// <summary>The MIME type (the embedded stream's <c>/Subtype</c>).</summary>
    public string? MimeType => EmbeddedStream?.Dictionary.GetName(PdfName.Subtype)?.ToString();

    /// <summary>The size in bytes the file declares (<c>/Params /Size</c>).</summary>
    public long? Size =>
        Cos.TryNumber(Parameters?.Get(AttachmentNames.Size), out var size) && size >= 0 ? (long)size : null;

    /// <summary>The creation date (<c>/Params /CreationDate</c>).</summary>
    public DateTimeOffset? Created => PdfDates.Parse(Parameters?.Get(AttachmentNames.CreationDate));

    /// <summary>The modification date (<c>/Params /ModDate</c>).</summary>
    public DateTimeOffset? Modified => PdfDates.Parse(Parameters?.Get(AttachmentNames.ModDate));

    /// <summary>The MD5 checksum of the file, in upper-case hexadecimal (<c>/Params /CheckSum</c>).</summary>
    public string? Checksum =>
        Parameters?.Get(AttachmentNames.CheckSum)?.Resolve() is PdfString sum ? Convert.ToHexString(sum.Bytes) : null;

    /// <summary>The embedded file's bytes.</summary>
    /// <exception cref="InvalidOperationException">The file is not embedded.</exception>
    public byte[] ReadAllBytes() =>
        (EmbeddedStream ?? throw new InvalidOperationException($"The attachment \"{Name}\" is not embedded.")).ReadDecoded();

    /// <summary>A stream of the embedded file's bytes; <see langword="null"/> when the file is not
    /// embedded.</summary>
    public Stream? OpenRead() => EmbeddedStream?.OpenDecoded();

    /// <inheritdoc/>
    public override string ToString() => Name;

    private PdfDictionary? Embedded => Specification.GetDictionary(AttachmentNames.EF);

    private PdfDictionary? Parameters => EmbeddedStream?.Dictionary.GetDictionary(AttachmentNames.Params);
}
