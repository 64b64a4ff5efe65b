namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The kind of a form field.</summary>
public enum FormFieldKind
{
    /// <summary>Text.</summary>
    Text,
    /// <summary>Check box.</summary>
    CheckBox,
    /// <summary>Radio button.</summary>
    RadioButton,
    /// <summary>Combo box.</summary>
    ComboBox,
    /// <summary>List box.</summary>
    ListBox,
    /// <summary>Push button.</summary>
    PushButton,
    /// <summary>Signature.</summary>
    Signature,
}
