namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer
{
}
