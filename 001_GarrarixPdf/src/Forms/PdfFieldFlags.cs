namespace Garrarix.Pdf.Forms;

/// <summary>
/// The field flags (Ff) of a form field, by their bit positions in the PDF specification.
/// </summary>
[Flags]
public enum PdfFieldFlags
{
    /// <summary>No flag.</summary>
    None = 0,

    /// <summary>The user may not change the value.</summary>
    ReadOnly = 1 << 0,

    /// <summary>The field must have a value when the form is submitted.</summary>
    Required = 1 << 1,

    /// <summary>The field is not submitted.</summary>
    NoExport = 1 << 2,

    /// <summary>A text field of several lines.</summary>
    Multiline = 1 << 12,

    /// <summary>A text field whose text is hidden.</summary>
    Password = 1 << 13,

    /// <summary>A radio group in which one button is always on.</summary>
    NoToggleToOff = 1 << 14,

    /// <summary>A button field that is a radio group.</summary>
    Radio = 1 << 15,

    /// <summary>A button field that is a push button.</summary>
    PushButton = 1 << 16,

    /// <summary>A choice field that is a combo box.</summary>
    Combo = 1 << 17,

    /// <summary>A combo box that takes typed text.</summary>
    Edit = 1 << 18,

    /// <summary>A choice field whose options are sorted.</summary>
    Sort = 1 << 19,

    /// <summary>A text field that names a file.</summary>
    FileSelect = 1 << 20,

    /// <summary>A list box that takes several choices.</summary>
    MultiSelect = 1 << 21,

    /// <summary>The text is not spell-checked.</summary>
    DoNotSpellCheck = 1 << 22,

    /// <summary>The text does not scroll.</summary>
    DoNotScroll = 1 << 23,

    /// <summary>A text field split into equal cells.</summary>
    Comb = 1 << 24,

    /// <summary>A text field with rich text.</summary>
    RichText = 1 << 25,

    /// <summary>A choice is committed as soon as it is made.</summary>
    CommitOnSelChange = 1 << 26
}
