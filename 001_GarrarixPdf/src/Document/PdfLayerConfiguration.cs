using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A configuration of the layers: its default visibility, and the sets a viewer locks the
/// visibility of.
/// </summary>
public sealed class PdfLayerConfiguration
{
    private readonly PdfLayerCollection _layers;

    /// <summary>
    /// Changes are written straight into the given dictionary, with no copy.
    /// </summary>
    internal PdfLayerConfiguration(PdfLayerCollection layers, PdfDictionary dictionary, bool isDefault)
        => (_layers, Dictionary, IsDefault) = (layers, dictionary, isDefault);

    /// <summary>The dictionary as it stands in the document.</summary>
    public PdfDictionary Dictionary { get; }

    /// <summary>True for the document's default configuration (/D in the catalog's /OCProperties).</summary>
    public bool IsDefault { get; }

    /// <summary>The configuration's name; null when it has none.</summary>
    public string? Name
    {
        get => Cos.Text(Dictionary.Get(DocumentNames.Name));
        set
        {
            // Null removes the entry instead of storing an empty string.
            if (value == null)
            {
                Dictionary.Remove(DocumentNames.Name);
            }
            else
            {
                Dictionary[DocumentNames.Name] = new PdfString(value);
            }
        }
    }

    /// <summary>The default visibility the layer has when the configuration is applied.</summary>
    public bool IsVisible(PdfLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        // Reading needs no document check: a layer of another document only fails to match.
        return PdfLayerCollection.IsOn(Dictionary, layer.Reference);
    }

    public PdfLayerConfiguration SetVisible(PdfLayer layer, bool visible)
    {
        ArgumentNullException.ThrowIfNull(layer);
        // The layer must belong to this document before its reference is written, because a
        // reference from another document would name an unrelated object here.
        layer.CheckDocument(_layers.Document, nameof(layer));
        PdfLayerCollection.SetOn(Dictionary, layer.Reference, visible);
        return this;
    }

    /// <summary>True while a viewer keeps the layer from being switched (/Locked).</summary>
    public bool IsLocked(PdfLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        return PdfLayerCollection.Contains(Dictionary.GetArray(ViewerNames.Locked), layer.Reference);
    }

    public PdfLayerConfiguration SetLocked(PdfLayer layer, bool locked)
    {
        ArgumentNullException.ThrowIfNull(layer);
        layer.CheckDocument(_layers.Document, nameof(layer));
        // Adds the layer to /Locked or removes it from there. Returns this so calls can be
        // chained.
        PdfLayerCollection.SetMember(Dictionary, ViewerNames.Locked, layer.Reference, locked);
        return this;
    }

    public override string ToString() => IsDefault ? "Default layer configuration" : $"Layer configuration \"{Name}\"";
}
