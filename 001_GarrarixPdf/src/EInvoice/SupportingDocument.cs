using System;
using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.EInvoice;

/// <summary>A document supporting the existence of a line's data.</summary>
public sealed record SupportingDocument
{
    public SupportingDocument()
    { }

    /// <summary>
    /// This tells the compiler that this constructor sets Reference, so new SupportingDocument("x")
    /// needs no initializer. It holds only while every required member is assigned here.
    /// </summary>
    [SetsRequiredMembers]
    public SupportingDocument(string reference)
    {
        Reference = reference;
    }

    /// <summary>The identifier of the supporting document (BT-X-157). Required.</summary>
    public required string Reference { get; init; }

    /// <summary>A description of the supporting document (BT-X-158).</summary>
    public string? Description { get; init; }

    /// <summary>An external location of the document (<c>cbc:URI</c>, BT-X-159).</summary>
    public string? ExternalLocation { get; init; }

    /// <summary>A low-volume embedded copy of the document (<c>cac:Attachment</c>).</summary>
    public SupportingAttachment? Attachment { get; init; }
}

/// <summary>An embedded copy of a supporting document.</summary>
/// <param name="Content">The file bytes.</param>
/// <param name="MimeCode">The MIME type of the content, e.g. <c>application/pdf</c>.</param>
/// <param name="FileName">The file name.</param>
public sealed record SupportingAttachment(ReadOnlyMemory<byte> Content, string? MimeCode, string? FileName)
{
    /// <inheritdoc />
    public bool Equals(SupportingAttachment? other)
    {
        // Content is compared byte by byte, so copies held in different buffers compare equal. The
        // hash uses only the length, which keeps equal values hashing alike.
        return other is not null
            && MimeCode == other.MimeCode
            && FileName == other.FileName
            && Content.Span.SequenceEqual(other.Content.Span);
    }

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(MimeCode, FileName, Content.Length);
}
