using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>A property list resource, a dictionary written as it stands.</summary>
public sealed class PdfPropertyList : PdfResource
{
    public PdfPropertyList(PdfDictionary dictionary) : base(PdfResourceKind.Properties)
    {
        // A null dictionary is rejected here, so Dictionary is never null.
        Dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));
    }

    public PdfDictionary Dictionary { get; }

    /// <summary>
    /// The same dictionary instance is returned each time, with no copy.
    /// </summary>
    protected internal override PdfObject CreateObject(PdfResourceWriter writer) => Dictionary;
}
