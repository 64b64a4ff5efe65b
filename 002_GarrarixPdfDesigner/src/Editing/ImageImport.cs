namespace Garrarix.Pdf.Designer.Editing;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Garrarix.Pdf.Imaging;

/// <summary>
/// A picture chosen in the designer, already the way it will be printed: the file, what it
/// is, and how big it is on the page. Built by <see cref="ImageImport.TryRead"/> so the media
/// type and the measured size are decided in one place.
/// </summary>
public sealed record ImportedImage(string FileName, string MediaType, byte[] Content, double Width, double Height)
{
    /// <summary>The picture as a <c>data:</c> URI.</summary>
    public string DataUri => "data:" + this.MediaType + ";base64," + Convert.ToBase64String(this.Content);

    /// <summary>The extension fragment of a file name — <c>.png</c>, <c>.jpg</c>, …</summary>
    public string Extension => ImageImport.ExtensionOf(this.MediaType);

    /// <summary>
    /// What a screen reader says instead of the picture — the file name without its extension,
    /// cleaned up.
    /// </summary>
    public string AltText
    {
        get
        {
            // For example, "my_photo--01.png" becomes "my photo  01" before its spaces are
            // collapsed.
            var raw = System.IO.Path.GetFileNameWithoutExtension(this.FileName).Replace('_', ' ').Replace('-', ' ').Trim();
            // Splitting without empty entries collapses runs of spaces, so the result is "My photo
            // 01".
            var collapsed = string.Join(' ', raw.Split(' ', StringSplitOptions.RemoveEmptyEntries));

            return collapsed.Length == 0
                ? "Image"
                : char.ToUpper(collapsed[0], CultureInfo.CurrentCulture) + collapsed[1..];
        }
    }

    /// <summary>
    /// The picture as template markup: the stored file at its natural width in millimetres —
    /// the unit the whole design surface measures in.
    /// </summary>
    /// <param name="src">What the stored picture is called inside the template package.</param>
    /// <param name="maxWidth">
    /// Points of room the picture should not overflow; zero or less means no limit.
    /// </param>
    public string Markup(string src, double maxWidth)
    {
        ArgumentException.ThrowIfNullOrEmpty(src);

        // Width and maxWidth are both in points. Only the final markup is in millimetres.
        var width = this.Width;

        if (maxWidth > 0)
        {
            width = Math.Min(width, maxWidth);
        }

        // PointsPerMillimetre is about 2.835 pt. With this floor, a very narrow picture still
        // prints at 1mm and the markup never says "0mm".
        width = Math.Max(width, Lengths.PointsPerMillimetre);   // never less than a millimetre

        // ToMillimetres rounds to a tenth of a millimetre. For example, 595.3 pt is written as
        // width="210mm".
        return "<image src=\"" + Escape(src) + "\" width=\"" + Lengths.ToMillimetres(width) + "\" alt=\"" + Escape(this.AltText) + "\"/>";
    }

    /// <summary>
    /// The ampersand is replaced first. Otherwise the ampersands of the entities added after it
    /// would be escaped a second time.
    /// </summary>
    private static string Escape(string value) => value
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("\"", "&quot;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal);
}

/// <summary>
/// Reading a picture and deciding whether the designer can use it — by its extension for the
/// file dialog and dropped files, and by its bytes for everything else: the engine decodes the
/// same picture files the PDF writer prints, so the designer does not keep a second list of
/// formats that could disagree with it.
/// </summary>
public static class ImageImport
{
    /// <summary>The largest picture that opens — a cap on memory, not a statement about size.</summary>
    public const int MaxImageBytes = 16 * 1024 * 1024;

    /// <summary>The formats the message names when nothing accepted the file.</summary>
    public const string FormatList = "PNG, JPEG, GIF, BMP, WebP, TIFF or SVG";

    /// <summary>
    /// 150 × 72 / 96 = 112.5 pt, the same 0.75 pt per CSS px that SvgLength uses.
    /// </summary>
    private const double DefaultSvgSize = 150 * 72d / 96;     // 150 CSS px, when the SVG gives no size

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".gif", ".bmp", ".dib", ".webp", ".tif", ".tiff", ".svg",
    };

    /// <summary>The file dialog's picture filter.</summary>
    public static IReadOnlyList<string> FilePatterns { get; } =
        ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.webp", "*.tif", "*.tiff", "*.svg"];

    /// <summary>What kind of file was dropped, by its extension alone.</summary>
    public static DroppedFileKind KindOf(string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileName);

        var extension = System.IO.Path.GetExtension(fileName);

        // The picture set ignores case by its comparer. The other extensions are lowercased, so
        // ".AXT" is still a template.
        return ImageExtensions.Contains(extension)
            ? DroppedFileKind.Image
            : extension.ToLowerInvariant() switch
            {
                ".axt" => DroppedFileKind.Template,
                ".json" or ".csv" => DroppedFileKind.Data,
                _ => DroppedFileKind.Other,
            };
    }

    /// <summary>The file extension (with its point) a media type is normally stored under.</summary>
    public static string ExtensionOf(string mediaType) => mediaType switch
    {
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "image/tiff" => ".tif",
        "image/webp" => ".webp",
        "image/svg+xml" => ".svg",
        _ => ".png",
    };

    /// <summary>
    /// Turns the bytes of a picture file into an import, or says why there is none. A file the
    /// engine cannot decode and that the <paramref name="toPng"/> fallback cannot turn into a
    /// PNG either is refused up front — the alternative is a template that cannot print.
    /// </summary>
    public static ImportedImage? TryRead(byte[] content, string fileName, Func<byte[], byte[]?>? toPng, out string? problem)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(fileName);

        problem = null;

        if (content.Length == 0)
        {
            problem = "Cannot use " + fileName + ": the file is empty.";

            return null;
        }

        // 16 MiB / 1 MiB puts "16 MB" in the message.
        if (content.Length > MaxImageBytes)
        {
            problem = string.Create(CultureInfo.InvariantCulture,
                $"Cannot use {fileName}: the picture is larger than {MaxImageBytes / (1024 * 1024)} MB. Make it smaller first.");

            return null;
        }

        // SVG is tested before DetectFormat because an SVG is XML, which the signature check does
        // not recognise.
        if (LooksLikeSvg(content))
        {
            // An SVG is not a raster: its size comes from its own attributes, and the engine
            // draws it as vector.
            var (width, height) = SvgSize(content);

            return new ImportedImage(fileName, "image/svg+xml", content, width, height);
        }

        var format = PdfImages.DetectFormat(content);
        string mediaType;

        if (format == ImageFormat.Unknown)
        {
            // A format the engine does not read: let the caller turn it into a PNG, if it can.
            var png = toPng?.Invoke(content);

            // The fallback's result is used only if it really is a PNG. The name is changed to
            // ".png" so that it agrees with the media type.
            if (png is { Length: > 0 } && PdfImages.DetectFormat(png) == ImageFormat.Png)
            {
                return Measure(png, System.IO.Path.ChangeExtension(fileName, ".png"), "image/png", out problem);
            }

            problem = "Cannot use " + fileName + ": the Designer does not read this picture format. Use "
                + FormatList + ".";

            return null;
        }
        else
        {
            mediaType = format switch
            {
                ImageFormat.Jpeg => "image/jpeg",
                ImageFormat.Gif => "image/gif",
                ImageFormat.Tiff => "image/tiff",
                ImageFormat.WebP => "image/webp",
                _ => "image/png",
            };
        }

        return Measure(content, fileName, mediaType, out problem);
    }

    /// <summary>
    /// An SVG is XML whose root element is <c>svg</c> — which no other picture format is (the
    /// signature check in <see cref="PdfImages"/> never sees XML). Checked in the first 4 KB of
    /// text, past the byte-order mark and leading whitespace.
    /// </summary>
    public static bool LooksLikeSvg(ReadOnlySpan<byte> content)
    {
        // Only the first 4 KB is decoded. A character cut off at that boundary decodes as a
        // replacement character, which does not affect the search for "<svg".
        var head = Encoding.UTF8.GetString(content[..Math.Min(content.Length, 4 * 1024)]).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');

        // An XML declaration or comment also starts with '<', so "<svg" may appear later in the
        // head.
        if (!head.StartsWith('<'))
        {
            return false;
        }

        var svg = head.IndexOf("<svg", StringComparison.Ordinal);

        // The character after "<svg" must not be a letter or digit, so "<svgx" is refused. "<svg"
        // at the very end of the head is accepted.
        return svg >= 0 && (svg + 4 >= head.Length || !char.IsLetterOrDigit(head[svg + 4]));
    }

    private static ImportedImage? Measure(byte[] content, string fileName, string mediaType, out string? problem)
    {
        problem = null;

        try
        {
            // Only the first frame is measured. Any further frames of a multi-frame file do not
            // affect the size.
            var frames = PdfImages.Decode(new ReadOnlyMemory<byte>(content));

            if (frames.Count == 0)
            {
                problem = "Cannot use " + fileName + ": the picture holds no image.";

                return null;
            }

            var (width, height) = frames[0].GetUprightSizeInPoints();

            return new ImportedImage(fileName, mediaType, content, width, height);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            problem = "Cannot use " + fileName + ": the picture cannot be read (" + ex.Message.TrimEnd('.') + ").";

            return null;
        }
    }

    /// <summary>
    /// The size an SVG picture is printed at: its absolute <c>width</c>/<c>height</c> (absolute
    /// CSS units converted to points), else the ratio of a <c>viewBox</c>, else the default.
    /// Percentages are relative to the page that embeds the picture, so they get the default.
    /// </summary>
    private static (double Width, double Height) SvgSize(byte[] content)
    {
        try
        {
            using var stream = new System.IO.MemoryStream(content, false);
            using var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Ignore,   // no network, no entity expansion
                XmlResolver = null,
                IgnoreComments = true,
            });

            // The method returns at the first element, so only the root's attributes are read.
            while (reader.Read())
            {
                if (reader.NodeType != System.Xml.XmlNodeType.Element)
                {
                    continue;               // text, comments, processing instructions: keep reading
                }

                var width = SvgLength(reader.GetAttribute("width"));
                var height = SvgLength(reader.GetAttribute("height"));
                var view = (reader.GetAttribute("viewBox") ?? string.Empty).Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : double.NaN)
                    .ToArray();
                // The ratio needs exactly four numbers with positive width and height. A number
                // that fails to parse becomes NaN, and NaN > 0 is false.
                var ratio = view.Length == 4 && view[2] > 0 && view[3] > 0;

                // Example: width="200" with viewBox "0 0 400 300" gives a width of 150 pt and a
                // height of 150 × 300 / 400 = 112.5 pt.
                return width is { } w && height is { } h ? (w, h)
                    : width is { } w2 && ratio ? (w2, w2 * view[3] / view[2])
                    : height is { } h2 && ratio ? (h2 * view[2] / view[3], h2)
                    : ratio ? (view[2] * 0.75, view[3] * 0.75)     // px -> points
                    : (DefaultSvgSize, DefaultSvgSize);
            }
        }
        catch (System.Xml.XmlException)
        {
            // A broken image: the engine reports it too, and this keeps the default size.
        }

        return (DefaultSvgSize, DefaultSvgSize);        // no element at all: the default too
    }

    /// <summary>
    /// One CSS length the way SVG writes it: a number with an optional unit. Units that are
    /// absolute in CSS are converted; percentages, <c>em</c> and anything unknown are not
    /// absolute, so this returns null and the viewBox (or the default) decides instead.
    /// </summary>
    private static double? SvgLength(string? value)
    {
        // A percentage refers to the embedding page, which is unknown here, so it is not a length.
        if (string.IsNullOrWhiteSpace(value) || value.TrimEnd().EndsWith('%'))
        {
            return null;
        }

        var text = value.Trim();
        var unit = text.Length;

        // The unit is the run of trailing letters, so "10mm" splits into "10" and "mm".
        while (unit > 0 && char.IsLetter(text[unit - 1]))
        {
            unit--;
        }

        // Zero, negative or unparsable sizes give null, so the viewBox or the default decides.
        if (!double.TryParse(text[..unit], NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || number <= 0)
        {
            return null;
        }

        return text[unit..].ToLowerInvariant() switch
        {
            "px" or "" => number * 0.75,            // CSS px are 1/96 in = 0.75 pt
            "pt" => number,
            "pc" => number * 12,                    // 12 pt
            "in" => number * 72,
            "cm" => number * 72 / 2.54,
            "mm" => number * 72 / 25.4,
            _ => null,
        };
    }
}
