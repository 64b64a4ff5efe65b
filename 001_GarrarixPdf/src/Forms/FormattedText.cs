namespace Garrarix.Pdf.Forms;

/// <summary>
/// A piece of text that may be drawn red, as a number format asks for
/// negative values.
/// </summary>
internal readonly record struct FormattedText(string Text, bool Red = false);
