namespace Garrarix.Pdf.Layout;

/// <summary>The document's style sheet (fluent): the base style and the named style classes.</summary>
public interface IStyles
{
    /// <summary>Describes the document base, on top of what it already says.</summary>
    IStyles Base(Action<IStyle> style);
    /// <summary>Defines or re-describes a style class, on top of what it already says.</summary>
    IStyles Class(string name, Action<IStyle> style);
}
