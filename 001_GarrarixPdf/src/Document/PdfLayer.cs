using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A content layer.
/// </summary>
public sealed class PdfLayer : PdfOptionalContent
{
    private readonly PdfLayerCollection _layers;

    /// <summary>
    /// Document-wide layer state such as the default configuration lives in the collection, so
    /// visibility, locking and nesting go through it rather than this dictionary.
    /// </summary>
    internal PdfLayer(
        PdfLayerCollection layers, PdfReference reference, PdfDictionary dictionary)
        : base(layers.Document, reference, dictionary)
    {
        _layers = layers;
    }

    /// <summary>
    /// The name a viewer shows for the layer.
    /// </summary>
    public string Name
    {
        // A missing name reads as an empty string, never null.
        get => Cos.Text(Dictionary.Get(DocumentNames.Name)) ?? string.Empty;
        set
        {
            // Null is rejected rather than taken to remove the name.
            ArgumentNullException.ThrowIfNull(value);
            Dictionary[DocumentNames.Name] = new PdfString(value);
        }
    }

    /// <summary>
    /// The visibility state for printing and screen.
    /// </summary>
    public PdfLayerVisibility Visibility
    {
        get
        {
            var usage = Dictionary.GetDictionary(ViewerNames.Usage);
            var print = usage?.GetDictionary(ViewerNames.Print)?.GetName(ViewerNames.PrintState);
            var view = usage?.GetDictionary(ViewerNames.View)?.GetName(ViewerNames.ViewState);

            // Only print ON with view OFF is PrintOnly. Print OFF with no view state is
            // ScreenOnly, while both OFF or no usage dictionary read as Always.
            if (DocumentNames.ON.Equals(print) && DocumentNames.OFF.Equals(view))
            {
                return PdfLayerVisibility.PrintOnly;
            }

            return DocumentNames.OFF.Equals(print) && !DocumentNames.OFF.Equals(view)
                ? PdfLayerVisibility.ScreenOnly
                : PdfLayerVisibility.Always;
        }
        set
        {
            // Rejects integers cast to the enum that name no member.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown layer visibility.");
            }

            _layers.ApplyVisibility(this, value);
        }
    }

    /// <summary>
    /// Whether the layer is shown for a viewer.
    /// </summary>
    /// <remarks>
    /// This is the state in the default configuration. Visibility expressions and radio
    /// button behaviour are more elaborate than this, but the default configuration is
    /// what a viewer shows when nothing has said otherwise.
    /// </remarks>
    public bool IsVisible
    {
        // State is keyed by the reference, so every object for the same layer sees the same value.
        get => _layers.IsOn(Reference);
        set => _layers.SetOn(Reference, value);
    }

    /// <summary>
    /// Whether the layer is locked against being changed by a viewer.
    /// </summary>
    public bool IsLocked
    {
        get => PdfLayerCollection.Contains(
            _layers.DefaultConfiguration()?.GetArray(ViewerNames.Locked), Reference);
        set => _layers.SetMember(ViewerNames.Locked, Reference, value);
    }

    /// <summary>
    /// The layer this one is nested in, if any.
    /// </summary>
    public PdfLayer? Parent => _layers.ParentOf(this);

    /// <summary>
    /// The layers nested in this one.
    /// </summary>
    public IReadOnlyList<PdfLayer> Children => _layers.ChildrenOf(this);

    /// <summary>
    /// The group the layer is shown in a group's alternative rendering for, if any.
    /// </summary>
    public string? Group => _layers.GroupOf(this);

    /// <inheritdoc />
    public override string ToString() => $"Layer \"{Name}\" ({Visibility})";
}
