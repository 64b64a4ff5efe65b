namespace Garrarix.Pdf.Templates;

internal static partial class BuiltInElements
{
}
