using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

internal readonly record struct StructInfo(TextRole Role, string? Language);

/// <summary>
/// A logical line of text on a page: its text, bounds, font size, language and structure role,
/// and the section it belongs to (-1 until one is assigned).
/// </summary>
internal sealed class TextLineInfo
{
    public TextLineInfo(int pageIndex, string text, PdfRectangle bounds, double fontSize,
        string? language, TextRole role)
    {
        PageIndex = pageIndex;
        Text = text;
        Bounds = bounds;
        FontSize = fontSize;
        Language = language;
        Role = role;
        // -1 means no section yet, so readers of Section must treat it as unassigned.
        Section = -1;
    }

    public int PageIndex { get; }
    public string Text { get; }
    public PdfRectangle Bounds { get; }
    public double FontSize { get; }
    public string? Language { get; }
    /// <summary>
    /// Role and Section may change after construction; the other values are fixed.
    /// </summary>
    public TextRole Role { get; set; }
    public int Section { get; set; }
}
