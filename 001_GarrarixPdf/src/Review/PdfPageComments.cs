using System.Collections;
using System.Globalization;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Review;

/// <summary>
/// The annotations of a page that reviewers care about: text notes, text markup,
/// drawings, stamps and file attachments - kinds that carry a comment of their own.
/// Created from <c>page.Comments</c>, which is also an indexable, enumerable view of
/// the comments already on the page.
/// </summary>
public sealed class PdfPageComments : IReadOnlyList<PdfComment>
{
    /// <summary>
    /// Constants rather than literals, so DefaultMarkupColor can switch on them as constant
    /// patterns.
    /// </summary>
    internal const string HighlightSubtype = "Highlight";
    internal const string UnderlineSubtype = "Underline";
    internal const string StrikeOutSubtype = "StrikeOut";
    internal const string SquigglySubtype = "Squiggly";
    internal const double RedactionOverlayFontSize = 10;

    static readonly PdfColor NoteYellow = DeviceRgb.Of(1, 0.82, 0.2);
    static readonly PdfColor HighlightYellow = DeviceRgb.Of(1, 0.93, 0.3);
    static readonly PdfColor MarkupRed = DeviceRgb.Of(0.86, 0.12, 0.12);
    static readonly PdfColor UnderlineBlue = DeviceRgb.Of(0.10, 0.45, 0.85);
    static readonly PdfColor ShapeRed = DeviceRgb.Of(0.86, 0.12, 0.12);
    static readonly PdfColor AttachmentBlue = DeviceRgb.Of(0.16, 0.42, 0.74);

    /// <summary>
    /// Holds only the page and no copy of its annotations, so every member reads the page as it is
    /// at that moment.
    /// </summary>
    internal PdfPageComments(PdfPage page)
    {
        Page = page;
    }

    /// <summary>The page the comments belong to.</summary>
    public PdfPage Page { get; }

    /// <summary>The number of comments on the page.</summary>
    public int Count => Items().Count;

    /// <summary>The comment at a (zero-based) index.</summary>
    public PdfComment this[int index] => Items()[index];

    /// <summary>Adds a note - a small, closed speech balloon - at a point of the page.</summary>
    /// <param name="x">The horizontal position.</param>
    /// <param name="y">The vertical position (the top of the icon).</param>
    /// <param name="text">The comment's text.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="color">The icon's colour. The default is yellow.</param>
    /// <param name="icon">The icon drawn for the note.</param>
    public PdfComment AddNote(double x, double y, string text, string? author = null,
        PdfColor? color = null, PdfNoteIcon icon = PdfNoteIcon.Comment)
    {
        // Every argument is checked before the dictionary is built, so a bad argument leaves the
        // page untouched.
        ArgumentNullException.ThrowIfNull(text);
        CheckFinite(x, nameof(x));
        CheckFinite(y, nameof(y));

        // The icon is 20 x 20 units, drawn with its top-left corner at the point.
        var dictionary = Create("Text", new PdfRectangle(x, y - 20, x + 20, y),
            text, author, color ?? NoteYellow);
        dictionary[ReviewNames.Name] = PdfName.Of(CommentKinds.Icon(icon));
        // This replaces the 4 that Create set. In the PDF flag bits, 28 = 4 + 8 + 16: print, no
        // zoom and no rotate. The icon keeps its size and stays upright.
        dictionary[PdfName.F] = PdfInteger.Of(28);
        return Finish(dictionary);
    }

    /// <summary>Adds a comment drawn straight on the page.</summary>
    /// <param name="area">The box, in user space.</param>
    /// <param name="text">The displayed text.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="fontSize">The text size, in points.</param>
    /// <param name="color">The text colour. The default is black.</param>
    /// <param name="fill">The box's background. The default is none.</param>
    /// <param name="borderWidth">The box's border width, in points.</param>
    public PdfComment AddFreeText(PdfRectangle area, string text, string? author = null, double fontSize = 12,
        PdfColor? color = null, PdfColor? fill = null, double borderWidth = 1)
    {
        ArgumentNullException.ThrowIfNull(text);
        CheckArea(area, nameof(area));

        // Written as !(fontSize > 0) so that NaN, for which every comparison is false, is rejected
        // too.
        if (!(fontSize > 0) || !double.IsFinite(fontSize))
        {
            throw new ArgumentOutOfRangeException(nameof(fontSize), fontSize, "The font size must be positive.");
        }

        CheckWidth(borderWidth, nameof(borderWidth));
        var ink = color ?? DeviceGray.Black;
        // Here the fill goes to /C, the box's background. The text colour goes into /DA instead.
        var dictionary = Create("FreeText", area, text, author, fill);
        dictionary[ReviewNames.DA] = new PdfString(CommentAppearance.DefaultAppearance(ink, fontSize));
        dictionary[ReviewNames.BS] = Border(borderWidth);
        return Finish(dictionary);
    }

    /// <summary>Highlights areas of the page, as a yellowish pen would.</summary>
    /// <param name="areas">The rectangles to highlight.</param>
    /// <param name="color">The highlight's colour. The default is a yellow.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A comment that belongs with the mark.</param>
    public PdfComment AddHighlight(IEnumerable<PdfRectangle> areas, PdfColor? color = null,
        string? author = null, string? text = null)
    {
        // RectangleQuads throws on a null or empty sequence or a bad rectangle before anything is
        // created.
        return AddTextMarkup(HighlightSubtype, RectangleQuads(areas), color, author, text);
    }

    /// <summary>Underlines areas of the page.</summary>
    /// <param name="areas">The rectangles to underline.</param>
    /// <param name="color">The line's colour. The default is blue.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A comment that belongs with the mark.</param>
    public PdfComment AddUnderline(IEnumerable<PdfRectangle> areas, PdfColor? color = null,
        string? author = null, string? text = null)
    {
        return AddTextMarkup(UnderlineSubtype, RectangleQuads(areas), color, author, text);
    }

    /// <summary>Strikes out areas of the page.</summary>
    /// <param name="areas">The rectangles to strike out.</param>
    /// <param name="color">The line's colour. The default is red.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A comment that belongs with the mark.</param>
    public PdfComment AddStrikeOut(IEnumerable<PdfRectangle> areas, PdfColor? color = null,
        string? author = null, string? text = null)
    {
        return AddTextMarkup(StrikeOutSubtype, RectangleQuads(areas), color, author, text);
    }

    /// <summary>Marks areas of the page with a squiggly line underneath.</summary>
    /// <param name="areas">The rectangles to mark.</param>
    /// <param name="color">The line's colour. The default is red.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A comment that belongs with the mark.</param>
    public PdfComment AddSquiggly(IEnumerable<PdfRectangle> areas, PdfColor? color = null,
        string? author = null, string? text = null)
    {
        return AddTextMarkup(SquigglySubtype, RectangleQuads(areas), color, author, text);
    }

    /// <summary>Marks areas of the page for redaction.</summary>
    /// <remarks>This only <i>marks</i> the areas, which reviewers can then work through; it removes
    /// no content.</remarks>
    /// <param name="areas">The rectangles to mark.</param>
    /// <param name="overlayText">Text to show covering each mark once the redaction is applied.</param>
    /// <param name="fill">The filling colour to show after redaction. The default is black.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A comment that belongs with the mark.</param>
    public PdfComment AddRedactionMark(IEnumerable<PdfRectangle> areas, string? overlayText = null,
        PdfColor? fill = null, string? author = null, string? text = null)
    {
        return AddRedactionMarkup(RectangleQuads(areas), overlayText, fill, author, text);
    }

    /// <summary>
    /// The quad points are taken as given. Callers must pass a non-empty, even-length list of
    /// finite values, because AddMarkup reads them in pairs and checks none of them.
    /// </summary>
    internal PdfComment AddTextMarkup(string subtype, IReadOnlyList<double> quadPoints,
        PdfColor? color, string? author, string? text)
    {
        return AddMarkup(subtype, quadPoints, color ?? DefaultMarkupColor(subtype), author, text);
    }

    internal PdfComment AddRedactionMarkup(IReadOnlyList<double> quadPoints, string? overlayText,
        PdfColor? fill, string? author, string? text)
    {
        var overlay = fill ?? DeviceGray.Black;
        // /C is always this red. The fill the caller picks goes to /IC as the colour shown after
        // redaction.
        return AddMarkup("Redact", quadPoints, MarkupRed, author, text, dictionary =>
        {
            dictionary[ReviewNames.IC] = ColorArray(overlay);

            if (overlayText is not null)
            {
                dictionary[PdfName.Of("OverlayText")] = new PdfString(overlayText);
                // /DA is written only with overlay text, sized at RedactionOverlayFontSize.
                dictionary[ReviewNames.DA] = new PdfString(CommentAppearance.DefaultAppearance(
                    OverlayTextColor(overlay), RedactionOverlayFontSize));
                dictionary[PdfName.Of("Q")] = PdfInteger.Of(1); // centred
            }
        });
    }

    // The colour that reads on the fill: black on a light fill, white on a dark one.
    static PdfColor OverlayTextColor(PdfColor fill)
    {
        // A weighted brightness between 0 and 1. RGB (0.2, 0.2, 0.2) gives 0.2, which takes white
        // text. CMYK (0, 0, 0, 1) gives 1 - min(1, 1) = 0, also white.
        var brightness = fill.ComponentCount switch
        {
            1 => fill[0],
            3 => 0.30 * fill[0] + 0.59 * fill[1] + 0.11 * fill[2],
            4 => 1 - Math.Min(1, 0.30 * fill[0] + 0.59 * fill[1] + 0.11 * fill[2] + fill[3]),
            _ => 1.0,
        };

        // Exactly 0.5 still takes black.
        return brightness < 0.5 ? DeviceGray.White : DeviceGray.Black;
    }

    /// <summary>Adds a square - a rectangle drawn by a review.</summary>
    /// <param name="area">The rectangle.</param>
    /// <param name="color">The line's colour. The default is red.</param>
    /// <param name="width">The line's width, in points.</param>
    /// <param name="fill">The interior's colour. The default is none.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A comment that belongs with the shape.</param>
    public PdfComment AddRectangle(PdfRectangle area, PdfColor? color = null, double width = 1,
        PdfColor? fill = null, string? author = null, string? text = null)
    {
        return AddShape("Square", area, color, width, fill, author, text);
    }

    /// <summary>Adds a circle - an ellipse drawn by a review.</summary>
    /// <param name="area">The bounding rectangle.</param>
    /// <param name="color">The line's colour. The default is red.</param>
    /// <param name="width">The line's width, in points.</param>
    /// <param name="fill">The interior's colour. The default is none.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A comment that belongs with the shape.</param>
    public PdfComment AddEllipse(PdfRectangle area, PdfColor? color = null, double width = 1,
        PdfColor? fill = null, string? author = null, string? text = null)
    {
        return AddShape("Circle", area, color, width, fill, author, text);
    }

    /// <summary>Adds a straight line between two points of the page.</summary>
    /// <param name="x1">The start's horizontal position.</param>
    /// <param name="y1">The start's vertical position.</param>
    /// <param name="x2">The end's horizontal position.</param>
    /// <param name="y2">The end's vertical position.</param>
    /// <param name="color">The line's colour. The default is red.</param>
    /// <param name="width">The line's width, in points.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A comment that belongs with the line.</param>
    public PdfComment AddLine(double x1, double y1, double x2, double y2, PdfColor? color = null,
        double width = 1, string? author = null, string? text = null)
    {
        CheckFinite(x1, nameof(x1));
        CheckFinite(y1, nameof(y1));
        CheckFinite(x2, nameof(x2));
        CheckFinite(y2, nameof(y2));
        CheckWidth(width, nameof(width));

        // The endpoints (0, 0) and (100, 50) at width 3 give the Rect (-3, -3, 103, 53).
        var dictionary = Create("Line", Bounds([[(x1, y1), (x2, y2)]], width),
            text, author, color ?? ShapeRed);

        // /L keeps the exact endpoints, while Rect is the padded box around them.
        dictionary[ReviewNames.L] = new PdfArray(new PdfObject[]
        {
            new PdfReal(x1), new PdfReal(y1), new PdfReal(x2), new PdfReal(y2),
        });

        dictionary[ReviewNames.BS] = Border(width);
        return Finish(dictionary);
    }

    /// <summary>Adds a closed polygon.</summary>
    /// <param name="points">The vertices, in order. The last is joined back to the first.</param>
    /// <param name="color">The line's colour. The default is red.</param>
    /// <param name="width">The line's width, in points.</param>
    /// <param name="fill">The interior's colour. The default is none.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A comment that belongs with the shape.</param>
    public PdfComment AddPolygon(IReadOnlyList<(double X, double Y)> points, PdfColor? color = null,
        double width = 1, PdfColor? fill = null, string? author = null, string? text = null)
    {
        // A polygon needs three vertices and a polyline two. Both minimums keep Bounds from seeing
        // an empty list.
        return AddPath("Polygon", points, 3, color, width, fill, author, text);
    }

    /// <summary>Adds an open polygonal line.</summary>
    /// <param name="points">The vertices, in order. The line is not closed.</param>
    /// <param name="color">The line's colour. The default is red.</param>
    /// <param name="width">The line's width, in points.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A comment that belongs with the line.</param>
    public PdfComment AddPolyLine(IReadOnlyList<(double X, double Y)> points, PdfColor? color = null,
        double width = 1, string? author = null, string? text = null)
    {
        return AddPath("PolyLine", points, 2, color, width, null, author, text);
    }

    /// <summary>Adds freehand ink - a pen's strokes over the page.</summary>
    /// <param name="strokes">The strokes: each one a path drawn with the pen held down.</param>
    /// <param name="color">The ink's colour. The default is red.</param>
    /// <param name="width">The ink's line width, in points.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A comment that belongs with the drawing.</param>
    public PdfComment AddInk(IEnumerable<IReadOnlyList<(double X, double Y)>> strokes,
        PdfColor? color = null, double width = 1, string? author = null, string? text = null)
    {
        ArgumentNullException.ThrowIfNull(strokes);
        CheckWidth(width, nameof(width));

        // Taken once into a list because the strokes are walked twice, here and in Bounds. A lazy
        // sequence would otherwise run again.
        var materialized = strokes.ToList();

        if (materialized.Count == 0 || materialized.Exists(s => s is null || s.Count == 0))
        {
            throw new ArgumentException("Ink needs at least one stroke, and every stroke at least one point.", nameof(strokes));
        }

        var pathList = new PdfArray();

        foreach (var stroke in materialized)
        {
            // Points rejects non-finite coordinates, so Bounds below only ever sees finite ones.
            pathList.Add(Points(stroke, nameof(strokes)));
        }

        var dictionary = Create("Ink", Bounds(materialized, width), text, author, color ?? ShapeRed);
        dictionary[ReviewNames.InkList] = pathList;
        dictionary[ReviewNames.BS] = Border(width);
        return Finish(dictionary);
    }

    /// <summary>Stamps the page - a review's verdict, drawn over it.</summary>
    /// <param name="area">The stamp's rectangle; the wording is fitted to it.</param>
    /// <param name="kind">Which stamp.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">An override for the stamp's text.</param>
    /// <param name="color">The ink's colour. The default follows the stamp.</param>
    public PdfComment AddStamp(PdfRectangle area, PdfStampKind kind = PdfStampKind.Draft,
        string? author = null, string? text = null, PdfColor? color = null)
    {
        CheckArea(area, nameof(area));

        // Enum.IsDefined also rejects integers cast to the enum that name no member.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown stamp.");
        }

        var dictionary = Create("Stamp", area, text, author, color ?? CommentAppearance.StampColor(kind));
        dictionary[ReviewNames.Name] = PdfName.Of(CommentKinds.Stamp(kind));
        return Finish(dictionary);
    }

    /// <summary>Stamps the page with a custom word.</summary>
    /// <param name="area">The stamp's rectangle; the wording is fitted to it.</param>
    /// <param name="label">The stamp's word, such as "Released".</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">A longer comment.</param>
    /// <param name="color">The ink's colour. The default is a blue.</param>
    public PdfComment AddStamp(PdfRectangle area, string label, string? author = null,
        string? text = null, PdfColor? color = null)
    {
        // Checked before the area, so a missing label is reported first.
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        CheckArea(area, nameof(area));
        var dictionary = Create("Stamp", area, text, author, color ?? DeviceRgb.Of(0.12, 0.30, 0.70));
        // /Name keeps only ASCII letters and digits of the label. /Subj keeps the label as typed.
        dictionary[ReviewNames.Name] = PdfName.Of(CustomStampName(label));
        dictionary[ReviewNames.Subj] = new PdfString(label);
        return Finish(dictionary);
    }

    /// <summary>
    /// Attaches a file to the page, drawn in a rectangle - a document that travels with the document.
    /// </summary>
    /// <remarks>The file is embedded in the document itself, not linked.</remarks>
    /// <param name="area">The icon's rectangle.</param>
    /// <param name="file">The file to attach.</param>
    /// <param name="author">The author's name.</param>
    /// <param name="text">The comment about it.</param>
    /// <param name="icon">The icon drawn for the attachment.</param>
    /// <param name="color">The icon's colour. The default is blue.</param>
    public PdfComment AddFileAttachment(PdfRectangle area, Attachment file,
        string? author = null, string? text = null,
        PdfFileAttachmentIcon icon = PdfFileAttachmentIcon.PushPin, PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        CheckArea(area, nameof(area));

        if (!Enum.IsDefined(icon))
        {
            throw new ArgumentOutOfRangeException(nameof(icon), icon, "Unknown icon.");
        }

        // The file is embedded before the annotation is built, so a failure here adds no
        // annotation.
        var specification = EmbedFile(Page.Document, file);

        var dictionary = Create(CommentKinds.Subtype(PdfCommentType.FileAttachment), area,
            text ?? file.Description ?? file.Name, author, color ?? AttachmentBlue);
        // The icon's enum member name, such as PushPin, becomes /Name.
        AttachFile(Page.Document, dictionary, specification, icon.ToString());
        return Finish(dictionary);
    }

    /// <summary>
    /// Embeds a file in the document and returns the reference of its specification.
    /// </summary>
    internal static PdfReference EmbedFile(PdfDocument document, Attachment file)
    {
        var reference = AttachmentWriter.Write(document, file);
        AttachmentWriter.Guard(document, reference);
        return reference;
    }

    /// <summary>Hangs a file specification off an annotation and lists it where archival PDFs look.</summary>
    internal static void AttachFile(PdfDocument document, PdfDictionary dictionary, PdfReference specification, string icon)
    {
        dictionary[ReviewNames.FS] = specification;
        dictionary[ReviewNames.Name] = PdfName.Of(icon);

        // PDF/A-3 lists the attachments an annotation carries, so a validator can check the
        // link is declared; elsewhere the list is left out.
        if (document.AttachmentGuard?.RequiresAssociatedFiles ?? false)
        {
            dictionary[PdfName.Of("AF")] = new PdfArray(new PdfObject[] { specification });
        }
    }

    /// <inheritdoc />
    public IEnumerator<PdfComment> GetEnumerator() => Items().GetEnumerator();

    /// <inheritdoc />
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal static PdfDictionary Create(string subtype, PdfRectangle rect, string? text,
        string? author, PdfColor? color)
    {
        // Every comment starts with F = 4, printed. AddNote alone replaces it.
        var dictionary = new PdfDictionary
        {
            { PdfName.Subtype, PdfName.Of(subtype) },
            { PdfName.Of("Rect"), rect.ToPdfArray() },
            { PdfName.F, PdfInteger.Of(4) }, // printed
        };

        // A null text, author or colour leaves its key out rather than writing an empty value.
        if (text is not null)
        {
            dictionary[PdfName.Of("Contents")] = new PdfString(text);
        }

        if (author is not null)
        {
            dictionary[PdfName.Of("T")] = new PdfString(author);
        }

        if (color.HasValue)
        {
            dictionary[ReviewNames.C] = ColorArray(color.Value);
        }

        return dictionary;
    }

    internal static PdfAnnotation Insert(PdfPage page, PdfDictionary dictionary)
    {
        var annotation = page.Annotations.Add(dictionary);
        // One timestamp serves both dates, so a new comment's Created and Modified are equal.
        var now = DateTimeOffset.UtcNow;
        // Only unset values are filled in, so any name or date the annotation already holds is
        // kept.
        annotation.Name ??= NewName();
        annotation.Created ??= now;
        annotation.Modified ??= now;
        return annotation;
    }

    /// <summary>
    /// "awz-" followed by 32 hex digits, a fresh GUID on each call.
    /// </summary>
    internal static string NewName() => "awz-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);

    /// <summary>
    /// Colours as the fractional array a comment's appearance paints with:
    /// one component of gray, three of RGB, four of CMYK.
    /// </summary>
    internal static PdfArray ColorArray(PdfColor color)
    {
        // Only device colours with 1, 3 or 4 components pass. Two components, or any other colour
        // space, throw.
        if (color.ColorSpace is not DeviceColorSpace || (color.ComponentCount != 1 && color.ComponentCount is not 3 and not 4))
        {
            throw new ArgumentException(
                "A comment colour must be a DeviceGray, DeviceRGB or DeviceCMYK colour.", nameof(color));
        }

        var array = new PdfArray();

        for (int i = 0; i < color.ComponentCount; i++)
        {
            // Rounded to four decimals, so 0.123456 becomes 0.1235. Math.Round defaults to
            // rounding halves to even.
            array.Add(new PdfReal(Math.Round(color[i], 4)));
        }

        return array;
    }

    /// <summary>
    /// Only the width is written. The border style is left to the reader's default.
    /// </summary>
    internal static PdfDictionary Border(double width) => new()
    {
        { ReviewNames.W, new PdfReal(width) },
    };

    // The rectangle holding a set of points, widened by the stroke's width so the
    // appearance's line is not clipped along its joints.
    internal static PdfRectangle Bounds(IEnumerable<IReadOnlyList<(double X, double Y)>> lists, double width)
    {
        // Callers must pass at least one point. With none, the sentinels stay and the rectangle
        // comes out inverted.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

        foreach (var list in lists)
        {
            foreach (var (x, y) in list)
            {
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }

        // A width of 0 still grows the box by 1, so a hairline along the edge is kept.
        var grow = Math.Max(width, 1);
        return new PdfRectangle(minX - grow, minY - grow, maxX + grow, maxY + grow);
    }

    static PdfArray Points(IReadOnlyList<(double X, double Y)> points, string name)
    {
        var array = new PdfArray();

        foreach (var (x, y) in points)
        {
            // Checked while writing. A bad point throws before the array is attached to anything.
            CheckFinite(x, name);
            CheckFinite(y, name);
            array.Add(new PdfReal(x));
            array.Add(new PdfReal(y));
        }

        return array;
    }

    static string CustomStampName(string label)
    {
        var builder = new System.Text.StringBuilder("#");

        foreach (var character in label) // ASCII letters and digits only
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                builder.Append(character);
            }
        }

        // A label with no ASCII letter or digit, such as "!!!", gets "#Custom".
        return builder.Length <= 1 ? "#Custom" : builder.ToString();
    }

    static void CheckArea(PdfRectangle area, string name)
    {
        // Only the size is checked, and NaN fails every comparison here as well.
        if (!(area.Width > 0) || !(area.Height > 0) || !double.IsFinite(area.Width) || !double.IsFinite(area.Height))
        {
            throw new ArgumentException("The rectangle must have a positive, finite width and height.", name);
        }
    }

    static void CheckFinite(double value, string name)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name, value, "The value must be finite.");
        }
    }

    static void CheckWidth(double width, string name)
    {
        // A width of 0 is allowed; NaN, infinities and negatives are not.
        if (!(width >= 0) || !double.IsFinite(width))
        {
            throw new ArgumentOutOfRangeException(name, width, "The width cannot be negative.");
        }
    }

    // The colour each kind of text markup is drawn in by default.
    static PdfColor DefaultMarkupColor(string subtype) => subtype switch
    {
        HighlightSubtype => HighlightYellow,
        UnderlineSubtype => UnderlineBlue,
        _ => MarkupRed,
    };

    // A text mark's QuadPoints list each rectangle's corners in the order
    // (left, top), (right, top), (left, bottom), (right, bottom).
    static List<double> RectangleQuads(IEnumerable<PdfRectangle> areas)
    {
        ArgumentNullException.ThrowIfNull(areas);
        var quads = new List<double>();

        foreach (var area in areas)
        {
            // Each rectangle is checked before its corners are added, so one bad rectangle rejects
            // the whole mark.
            CheckArea(area, nameof(areas));
            // A rectangle with left 10, bottom 20, right 50 and top 30 gives 10, 30, 50, 30, 10,
            // 20, 50, 20.
            quads.AddRange([area.Left, area.Top, area.Right, area.Top, area.Left, area.Bottom, area.Right, area.Bottom]);
        }

        // Checked after the loop because areas may be a lazy sequence with no count up front.
        if (quads.Count == 0)
        {
            throw new ArgumentException("Text markup needs at least one area.", nameof(areas));
        }

        return quads;
    }

    // The shared body of the text markups: a QuadPoints array, its bounds and a colour.
    PdfComment AddMarkup(string subtype, IReadOnlyList<double> points, PdfColor color,
        string? author, string? text, Action<PdfDictionary>? configure = null)
    {
        // Unlike Bounds, this box is the exact extent of the quads, with no padding.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        var quadPoints = new PdfArray();

        for (int i = 0; i < points.Count; i += 2)
        {
            var x = points[i];
            var y = points[i + 1];
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
            quadPoints.Add(new PdfReal(x));
            quadPoints.Add(new PdfReal(y));
        }

        var dictionary = Create(subtype, new PdfRectangle(minX, minY, maxX, maxY), text, author, color);
        dictionary[ReviewNames.QuadPoints] = quadPoints;
        // Runs after QuadPoints and before Finish, so keys it sets, or overwrites, are in place
        // when the appearance is written.
        configure?.Invoke(dictionary);
        return Finish(dictionary);
    }

    // The body shared by the drawing marks: a colour, a width and optionally a fill.
    PdfComment AddShape(string subtype, PdfRectangle area, PdfColor? color, double width,
        PdfColor? fill, string? author, string? text)
    {
        CheckArea(area, nameof(area));
        CheckWidth(width, nameof(width));

        var dictionary = Create(subtype, area, text, author, color ?? ShapeRed);
        dictionary[ReviewNames.BS] = Border(width);

        if (fill.HasValue)
        {
            dictionary[ReviewNames.IC] = ColorArray(fill.Value);
        }

        return Finish(dictionary);
    }

    // The body shared by the paths: a check on the vertices, the bounds, a colour and a fill.
    PdfComment AddPath(string subtype, IReadOnlyList<(double X, double Y)> points, int minimum,
        PdfColor? color, double width, PdfColor? fill, string? author, string? text)
    {
        ArgumentNullException.ThrowIfNull(points);
        CheckWidth(width, nameof(width));

        if (points.Count < minimum)
        {
            throw new ArgumentException($"A {subtype.ToLowerInvariant()} needs at least {minimum} points.", nameof(points));
        }

        var dictionary = Create(subtype, Bounds([points], width), text, author, color ?? ShapeRed);
        dictionary[ReviewNames.Vertices] = Points(points, nameof(points));
        dictionary[ReviewNames.BS] = Border(width);

        if (fill.HasValue)
        {
            dictionary[ReviewNames.IC] = ColorArray(fill.Value);
        }

        return Finish(dictionary);
    }

    // Timestamps the comment, writes its appearance, and lists it under /Annots - and adds a
    // popup too on a document whose settings ask for one.
    PdfComment Finish(PdfDictionary dictionary)
    {
        // Inserted first, so the appearance is written for an annotation that already has its name
        // and dates. The subtypes built here are assumed to be ones Wrap recognises.
        var comment = PdfComments.Wrap(Insert(Page, dictionary))!;
        CommentAppearance.Update(comment, comment.Type == PdfCommentType.FileAttachment);

        // The document's setting is read on every call, so changing it affects later comments
        // only.
        if (PdfComments.Of(Page.Document).AddPopups)
        {
            comment.AddPopup(null, false);
        }

        return comment;
    }

    // Every comment annotation on the page, in the order they were added.
    List<PdfComment> Items()
    {
        var items = new List<PdfComment>();

        foreach (var annotation in Page.Annotations)
        {
            // Annotations Wrap does not recognise are skipped, so an index here need not match the
            // annotation's index on the page.
            if (PdfComments.Wrap(annotation) is { } comment)
            {
                items.Add(comment);
            }
        }

        return items;
    }
}
