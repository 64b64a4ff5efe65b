namespace Garrarix.Pdf.Layout;

/// <summary>
/// The style sheet of a document while it is described: the base every text starts from, and the named classes
/// elements take by name. Each call returns this instance, so calls can be chained.
/// </summary>
public interface IStyles
{
    /// <summary>Describes the document base, on top of what it already says.</summary>
    IStyles Base(Action<IStyle> style);

    /// <summary>Defines or re-describes the style class <paramref name="name"/>, on top of what it already says.</summary>
    IStyles Class(string name, Action<IStyle> style);
}
