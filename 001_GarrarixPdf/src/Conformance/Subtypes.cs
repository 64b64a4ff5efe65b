namespace Garrarix.Pdf.Conformance;

/// <summary>The annotation subtypes whose appearances are drawn or left alone by name.</summary>
internal static class Subtypes
{
    public const string Widget = "Widget";
    public const string Popup = "Popup";
    public const string Link = "Link";
    public const string Watermark = "Watermark";
    public const string PrinterMark = "PrinterMark";
    public const string TrapNet = "TrapNet";
    public const string Projection = "Projection";
    public const string RichMedia = "RichMedia";
}
