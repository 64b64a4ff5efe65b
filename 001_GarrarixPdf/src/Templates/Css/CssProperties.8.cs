namespace Garrarix.Pdf.Templates.Css;

internal static partial class CssProperties
{
}
