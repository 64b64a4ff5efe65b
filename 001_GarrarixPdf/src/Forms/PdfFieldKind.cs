namespace Garrarix.Pdf.Forms;

/// <summary>
/// The kind of a form field.
/// </summary>
public enum PdfFieldKind
{
    /// <summary>A field whose type is missing or not known.</summary>
    Unknown = 0,

    /// <summary>A text field.</summary>
    Text = 1,

    /// <summary>A check box.</summary>
    CheckBox = 2,

    /// <summary>A group of radio buttons.</summary>
    RadioButton = 3,

    /// <summary>A push button.</summary>
    PushButton = 4,

    /// <summary>A combo box.</summary>
    ComboBox = 5,

    /// <summary>A list box.</summary>
    ListBox = 6,

    /// <summary>A signature field.</summary>
    Signature = 7,

    /// <summary>A button field whose flags make it neither a check box, a radio button nor a push button.</summary>
    Button = 8
}
