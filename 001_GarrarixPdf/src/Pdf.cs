using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf;

/// <summary>Where a document is composed: the fluent builder, handed to the caller's description, and the composed document it makes.</summary>
public static class Pdf
{
    /// <summary>
    /// Describes a document with the fluent <see cref="IDocumentBuilder"/> and returns it composed, not yet laid out;
    /// save it with <see cref="ComposedDocument.ToArray()"/>, <see cref="ComposedDocument.Save(System.IO.Stream)"/> or the
    /// asynchronous members.
    /// </summary>
    public static ComposedDocument Compose(Action<IDocumentBuilder> document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var builder = new DocumentBuilder();
        // Tables whose rows come from an asynchronous source register here while the description runs;
        // the composed document reads them before it is laid out.
        var pending = new List<IPendingRows>();
        using (AsyncRows.Collect(pending))
        using (builder.Extensions.Enter())
        {
            document(builder);
        }

        return new ComposedDocument(builder.Build(), pending);
    }
}
