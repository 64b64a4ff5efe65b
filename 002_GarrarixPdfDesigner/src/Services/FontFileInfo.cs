namespace Garrarix.Pdf.Designer.Services;

/// <summary>One font file an <see cref="IFontProvider"/> can hand over.</summary>
public sealed record FontFileInfo(
    string Name,
    string Location);
