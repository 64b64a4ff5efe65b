using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A file to attach to a document: its name, content and what the document says about it. Add it with
/// <see cref="PdfAttachmentCollection.Add(Attachment)"/>; what is stored is then read back as a
/// <see cref="PdfAttachment"/>.
/// </summary>
public sealed class Attachment
{
    /// <summary>The file name, 1 to 255 characters.</summary>
    public required string Name { get; init; }

    /// <summary>The content.</summary>
    public required AttachmentContent Content { get; init; }

    /// <summary>The MIME type; <see langword="null"/> takes it from the name's extension.</summary>
    public string? MimeType { get; init; }

    /// <summary>How the file relates to the document (<c>/AFRelationship</c>).</summary>
    public AFRelationship Relationship { get; init; } = AFRelationship.Unspecified;

    /// <summary>The description (<c>/Desc</c>), which PDF/UA asks for.</summary>
    public string? Description { get; init; }

    /// <summary>The file's creation date.</summary>
    public DateTimeOffset? Created { get; init; }

    /// <summary>The file's modification date, which PDF/A-3 asks for.</summary>
    public DateTimeOffset? Modified { get; init; }

    /// <summary>The values of the file's collection item (<c>/CI</c>), shown by a portfolio's fields; a
    /// string, number, boolean or date each.</summary>
    public IReadOnlyDictionary<string, object?>? Metadata { get; init; }

    /// <summary>The preset the attachment was made for, whose rules it is checked against when it is
    /// added.</summary>
    public IAttachmentPreset? Preset { get; init; }

    /// <summary>An attachment as <paramref name="preset"/> describes it, with its name and description unless
    /// they are given.</summary>
    public static Attachment FromPreset(IAttachmentPreset preset, AttachmentContent content, string? name = null,
        string? description = null)
    {
        ArgumentNullException.ThrowIfNull(preset);
        ArgumentNullException.ThrowIfNull(content);
        return new Attachment
        {
            Name = name ?? preset.DefaultFileName,
            Content = content,
            MimeType = preset.MimeType,
            Relationship = preset.Relationship,
            Description = description ?? preset.DefaultDescription,
            Preset = preset,
        };
    }

    /// <summary>The name <c>/AFRelationship</c> stores for <paramref name="relationship"/>.</summary>
    internal static PdfName RelationshipName(AFRelationship relationship) => relationship switch
    {
        AFRelationship.Source => AttachmentNames.Source,
        AFRelationship.Data => AttachmentNames.Data,
        AFRelationship.Alternative => AttachmentNames.Alternative,
        AFRelationship.Supplement => AttachmentNames.Supplement,
        AFRelationship.EncryptedPayload => AttachmentNames.EncryptedPayload,
        AFRelationship.FormData => AttachmentNames.FormData,
        AFRelationship.Schema => AttachmentNames.Schema,
        _ => AttachmentNames.Unspecified,
    };
}
