namespace Garrarix.Pdf.Forms;

using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

/// <summary>A push button: something that happens instead of holding a value.</summary>
public sealed class PdfPushButtonField : PdfFormField
{
    internal PdfPushButtonField(PdfForm form, PdfDictionary dictionary, PdfReference? reference, string fullName)
        : base(form, dictionary, reference, fullName) { }

    /// <inheritdoc />
    public override PdfFieldKind Kind => PdfFieldKind.PushButton;

    /// <summary>The caption the widgets carry, when one does; every widget normally shares it.</summary>
    public string? Caption =>
        Widgets.Select(w => FormCos.Text(w.Dictionary.GetDictionary(FormNames.MK)?.Get(FormNames.CA)))
            .FirstOrDefault(caption => caption is not null);

    /// <summary>The action a viewer carries out when the button is pressed, when one does.</summary>
    public PdfButtonAction? Action
    {
        // Only the first widget's action is read. A field with no widgets reports no action.
        get => PdfButtonAction.Read(Form.Document, Widgets.Count > 0 ? Widgets[0].Dictionary.GetDictionary(DocumentNames.A) : null);
        set
        {
            // The action is converted once and the same object is set on every widget, so all of
            // them act alike. A null value clears the entry on each widget.
            var action = value?.ToPdfObject(Form.Document);
            foreach (var widget in Widgets)
            {
                widget.Dictionary[DocumentNames.A] = action;
            }
        }
    }

    /// <inheritdoc />
    public override IReadOnlyList<string> GetValues() => [];

    /// <inheritdoc />
    public override void SetValues(IReadOnlyList<string> values) => RequireValueField();

    /// <inheritdoc />
    public override void Reset() { }
}
