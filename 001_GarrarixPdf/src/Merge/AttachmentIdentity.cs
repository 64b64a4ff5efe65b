using System.Security.Cryptography;
using System.Text;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// What makes two records' attachments one file in a combined output: the same key, the same description
/// and relationship, and the same stored bytes.
/// </summary>
internal static class AttachmentIdentity
{
    /// <summary>
    /// The identity of the file <paramref name="value"/> specifies under <paramref name="key"/>;
    /// <see langword="null"/> for a value that embeds no file, which is never shared.
    /// </summary>
    public static string? Of(string key, PdfObject value)
    {
        if (value.Resolve() is not PdfDictionary specification
            || specification.GetDictionary(AttachmentNames.EF) is not { } embedded
            || (embedded.Get(AttachmentNames.UF) ?? embedded.Get(AttachmentNames.F))?.Resolve() is not PdfStream stream)
            return null;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Add(string? text)
        {
            hash.AppendData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            hash.AppendData([0]);
        }
        Add(key);
        Add(Cos.Text(specification.Get(AttachmentNames.Desc)));
        Add(specification.GetName(AttachmentNames.AFRelationship)?.ToString());
        Add(stream.Dictionary.GetName(PdfName.Subtype)?.ToString());
        Add(stream.Dictionary.Get(PdfName.Filter)?.Resolve() is PdfName filter ? filter.ToString() : null);
        hash.AppendData(stream.RawData.Span);
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
