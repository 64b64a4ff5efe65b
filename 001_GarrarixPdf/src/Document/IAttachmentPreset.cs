namespace Garrarix.Pdf.Document;

/// <summary>
/// A place an attachment is put as a specification describes it: its name, description, MIME type and
/// relationship, the XMP properties the document declares for it, and the rules an attachment made for it
/// must keep.
/// </summary>
public interface IAttachmentPreset
{
    /// <summary>The preset's name, which its problems start with.</summary>
    string Name { get; }

    /// <summary>The file name an attachment takes when none is given.</summary>
    string DefaultFileName { get; }

    /// <summary>The description an attachment takes when none is given.</summary>
    string DefaultDescription { get; }

    /// <summary>The MIME type.</summary>
    string MimeType { get; }

    /// <summary>The relationship the attachment must have.</summary>
    AFRelationship Relationship { get; }

    /// <summary>The properties the document's XMP metadata gets with the attachment.</summary>
    IReadOnlyList<AttachmentXmpProperty> XmpProperties { get; }

    /// <summary>The problems of <paramref name="attachment"/> under the preset's rules; none when it passes.</summary>
    IReadOnlyList<string> Validate(Attachment attachment);
}
