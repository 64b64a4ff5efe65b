using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// One of a field's widgets — the annotation that places the field on a page, together with
/// the appearance that draws it. A terminal field may have widgets of its own, or be a single
/// widget merged with its field dictionary.
/// </summary>
public sealed class PdfFormWidget
{
    internal PdfFormWidget(PdfFormField field, PdfDictionary dictionary, PdfReference? reference)
    {
        Field = field;
        Dictionary = dictionary;
        Reference = reference;
    }

    /// <summary>The field this widget belongs to.</summary>
    public PdfFormField Field { get; }

    /// <summary>The widget annotation's dictionary.</summary>
    public PdfDictionary Dictionary { get; }

    /// <summary>The annotation's reference in the file; <see langword="null"/> when it is direct.</summary>
    public PdfReference? Reference { get; }

    /// <summary>Where the widget sits on its <see cref="Page"/> — the <c>Rect</c>; the default rectangle when it has none.</summary>
    public PdfRectangle Rectangle => FormCos.Rectangle(Dictionary.Get(FormNames.Rect)) ?? default;

    /// <summary>
    /// The page the widget belongs to, as the form resolves it; <see langword="null"/> when
    /// it cannot be found.
    /// </summary>
    public PdfPage? Page => Field.Form.PageOf(Dictionary);

    /// <summary>
    /// The widget's "on" state — the first state other than <c>Off</c> in its normal-appearance
    /// dictionary — or <see langword="null"/> when there is none.
    /// </summary>
    public string? OnState
    {
        get
        {
            // Only a normal appearance given as a state dictionary has states. A single stream
            // under N, or no AP at all, yields null.
            if (Dictionary.GetDictionary(FormNames.AP)?.Get(PdfName.N) is not PdfDictionary down) { return null; }
            foreach (var (state, _) in down)
            {
                // The first non-Off key in the dictionary's enumeration order wins, so a widget
                // with several on-states reports just one.
                if (!state.Equals(FormNames.Off)) { return FormCos.NameText(state); }
            }
            return null;
        }
    }

    /// <summary>
    /// Whether the widget is hidden from view — its Hidden or NoView flag (§12.5.3).
    /// </summary>
    // 34 = Hidden (2) | NoView (32).
    public bool IsHidden => (Dictionary.GetInt(PdfName.F, 0) & 34) != 0;

    /// <summary>
    /// The clockwise rotation of the widget's caption and border, in degrees — 0, 90, 180 or 270,
    /// derived from the <c>R</c> entry of its <c>MK</c> appearance characteristics (§12.5.6.19).
    /// An angle that is not a multiple of 90 reads as 0.
    /// </summary>
    public int Rotation
    {
        get
        {
            // R is wrapped into 0–359 before the check, so −90 gives 270 and 450 gives 90. An
            // angle of 45 fails the multiple-of-90 test and reads as 0.
            var angle = ((Dictionary.GetDictionary(FormNames.MK)?.GetInt(FormNames.R, 0) ?? 0) % 360 + 360) % 360;
            return angle % 90 == 0 ? angle : 0;
        }
    }

    /// <summary>
    /// The optional-content group the widget's appearance belongs to (<c>OC</c>, §12.5.6.11) — a
    /// widget in a hidden group is not drawn. <see langword="null"/> when it has none; assigning
    /// <see langword="null"/> removes it.
    /// </summary>
    public PdfOptionalContent? Layer
    {
        get => PdfOptionalContent.Read(Field.Form.Document, Dictionary[DocumentNames.OC]);
        set
        {
            // Assigning null removes OC outright rather than storing an empty entry.
            if (value == null) { Dictionary.Remove(DocumentNames.OC); return; }
            // The group must belong to this widget's document before its reference is stored.
            value.CheckDocument(Field.Form.Document, nameof(value));
            Dictionary[DocumentNames.OC] = value.Reference;
        }
    }

    /// <inheritdoc />
    public override string ToString() => $"Widget of {Field.FullName} at {Rectangle}";
}
