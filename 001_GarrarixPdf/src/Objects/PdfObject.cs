namespace Garrarix.Pdf.Objects;

/// <summary>
/// One PDF object: a null, boolean, number, name, string, array, dictionary, stream or a
/// reference to an indirect object.
/// </summary>
public abstract class PdfObject
{
    /// <summary>The kind of this object.</summary>
    public abstract PdfObjectKind Kind { get; }

    /// <summary>
    /// The value this object stands for: a reference is followed to its object, every other
    /// object is its own value.
    /// </summary>
    public virtual PdfObject Resolve() => this;

    /// <summary>The value as a number: an integer or real after resolving, 0 for anything else.</summary>
    public double AsNumber() => Resolve() switch
    {
        PdfInteger integer => integer.Value,
        PdfReal real => real.Value,
        _ => 0,
    };
}
