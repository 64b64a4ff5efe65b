namespace Garrarix.Pdf.Objects;

/// <summary>A boolean object; the two values are shared.</summary>
public sealed class PdfBoolean : PdfObject
{
    private PdfBoolean(bool value) => Value = value;

    /// <summary>The object <c>true</c>.</summary>
    public static PdfBoolean True { get; } = new(true);

    /// <summary>The object <c>false</c>.</summary>
    public static PdfBoolean False { get; } = new(false);

    /// <summary>The shared object for <paramref name="value"/>.</summary>
    public static PdfBoolean Of(bool value) => value ? True : False;

    /// <summary>The value.</summary>
    public bool Value { get; }

    /// <inheritdoc />
    public override PdfObjectKind Kind => PdfObjectKind.Boolean;

    /// <inheritdoc />
    public override string ToString() => Value ? "true" : "false";
}
