using System;
using Garrarix.Pdf.Files;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Markdown;

/// <summary>
/// Controls how <see cref="MarkdownContent.Markdown(Layout.IContent,string,MarkdownLayoutOptions?)"/> turns
/// Markdown into drawing. The defaults suit a report with a 10 point default font; pass a different value
/// for a different base font size.
/// </summary>
public sealed record MarkdownLayoutOptions
{
    /// <summary>
    /// The default options. An instance the package shares and never changes; customise one with
    /// <c>with</c> rather than assigning it.
    /// </summary>
    public static MarkdownLayoutOptions Default { get; } = new();

    /// <summary>Gets or sets the font size, in points, of a paragraph and of the text around it.</summary>
    /// <value>The default is <c>10</c> points.</value>
    public double FontSize { get; init; } = 10;

    /// <summary>Gets or sets the spacing between the lines of a block, as a multiple of the font size.</summary>
    /// <value>The default is <c>1.25</c> lines.</value>
    public double LineHeight { get; init; } = 1.25;

    /// <summary>Gets or sets the extra space, in points, left between two blocks.</summary>
    /// <value>The default is <c>6</c> points.</value>
    public double BlockSpacing { get; init; } = 6;

    /// <summary>Gets or sets how far, in points, a nested list is indented from the list around it.</summary>
    /// <value>The default is <c>16</c> points.</value>
    public double ListIndent { get; init; } = 16;

    /// <summary>Gets or sets how far, in points, a block quote is indented from the margin around it.</summary>
    /// <value>The default is <c>14</c> points.</value>
    public double QuoteIndent { get; init; } = 14;

    /// <summary>Gets or sets the colour of a link, and of an image drawn without a stream the layout can fetch.</summary>
    /// <value>The default is a deep, readable blue.</value>
    public PdfColor LinkColor { get; init; } = DeviceRgb.FromHex("#1D4ED8");

    /// <summary>Gets or sets the colour of the text of a block quote.</summary>
    /// <value>The default is a dark grey, the traditional colour of quoted material.</value>
    public PdfColor QuoteColor { get; init; } = DeviceGray.Of(0.35);

    /// <summary>Gets or sets the colour of the panel a block of code is drawn against.</summary>
    /// <value>The default is a near-white grey.</value>
    public PdfColor CodeBackground { get; init; } = DeviceGray.Of(0.95);

    /// <summary>Gets or sets the colour of a horizontal rule.</summary>
    /// <value>The default is a mid grey.</value>
    public PdfColor RuleColor { get; init; } = DeviceGray.Of(0.75);

    /// <summary>Gets or sets how the size of a code block is scaled down relative to the text around it.</summary>
    /// <value>The default is <c>0.9</c>: a code block is set in ninety per cent of the body font's size.</value>
    public double CodeScale { get; init; } = 0.9;

    /// <summary>Gets or sets the longest Markdown, in characters, <see cref="MarkdownContent.Markdown(Layout.IContent,string,MarkdownLayoutOptions?)"/> will accept.</summary>
    /// <remarks>
    /// The limit exists because every block and every line the parser produces is given to the
    /// layout, which places each one as a node; a document made only of blank lines or of list
    /// markers can otherwise grow the laid out content without bound from a very small amount of
    /// Markdown. The default is generous for a practical document.
    /// </remarks>
    /// <value>The default is <c>16000000</c> characters.</value>
    public int MaxCharacters { get; init; } = 16_000_000;

    /// <summary>Gets or sets the file provider an image inside the Markdown is resolved against, if any.</summary>
    /// <value>The default is <see langword="null"/>, which draws the stream named in <c>MarkdownImage</c> rather than looking one up.</value>
    public IPdfFileProvider? FileProvider { get; init; }

    /// <summary>Gets or sets the URL an image's relative reference is resolved against, if any.</summary>
    /// <value>The default is <see langword="null"/>: a relative reference then resolves against the base the content already has.</value>
    public string? BaseReference { get; init; }

    /// <summary>Gets or sets the largest encoded file, in bytes, accepted when an image is fetched through <c>MarkdownImage</c> or <c>MarkdownFile</c>.</summary>
    /// <value>The default is <c>268435456</c> bytes, 256 MB.</value>
    /// <exception cref="ArgumentOutOfRangeException">The value is negative.</exception>
    public long MaxImageBytes
    {
        get => _maxImageBytes;
        // An init accessor rather than a setter keeps the shared Default instance unchangeable
        // after it is built.
        init
        {
            // Only a negative value is rejected, and zero passes this check. The check sits in
            // init, so it also runs for a value set in a with expression, and a copy of Default
            // cannot carry a negative limit.
            ArgumentOutOfRangeException.ThrowIfNegative(value);

            // Stored only after the check, so an out-of-range value is never held.
            _maxImageBytes = value;
        }
    }

    /// <summary>
    /// The default is 256 × 1024 × 1024 = 268435456 bytes. It is set by this initializer rather
    /// than through init, so it never passes through the check above. The L suffix keeps the
    /// product in long arithmetic, so raising a factor past the int range cannot overflow. The
    /// field is readonly, but C# lets init assign it during construction and in with copies, so it
    /// never changes afterwards.
    /// </summary>
    private readonly long _maxImageBytes = 256L * 1024 * 1024;
}
