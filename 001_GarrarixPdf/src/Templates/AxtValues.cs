using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Letters;

namespace Garrarix.Pdf.Templates;

/// <summary>The textual values an AXT attribute may take, and how each one is read.</summary>
/// <remarks>Every reader here returns a typed value or throws a <see cref="FormatException"/> that names the bad value and
/// what would have been accepted. Boolean attributes are written <c>true</c>/<c>false</c>.</remarks>
internal static class AxtValues
{
    /// <summary>The named colours: the basic CSS names plus the slate surface ramp.</summary>
    private static readonly Dictionary<string, string> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = "#000000", ["white"] = "#ffffff", ["gray"] = "#808080", ["grey"] = "#808080", ["silver"] = "#c0c0c0",
        ["red"] = "#ff0000", ["maroon"] = "#800000", ["orange"] = "#ffa500", ["yellow"] = "#ffff00", ["olive"] = "#808000",
        ["lime"] = "#00ff00", ["green"] = "#008000", ["teal"] = "#008080", ["aqua"] = "#00ffff", ["cyan"] = "#00ffff",
        ["blue"] = "#0000ff", ["navy"] = "#000080", ["purple"] = "#800080", ["fuchsia"] = "#ff00ff", ["magenta"] = "#ff00ff",
        ["surface-0"] = "#ffffff", ["surface-50"] = "#f8fafc", ["surface-100"] = "#f1f5f9", ["surface-200"] = "#e2e8f0",
        ["surface-300"] = "#cbd5e1", ["surface-400"] = "#94a3b8", ["surface-500"] = "#64748b", ["surface-600"] = "#475569",
        ["surface-700"] = "#334155", ["surface-800"] = "#1e293b", ["surface-900"] = "#0f172a", ["surface-950"] = "#020617",
    };

    /// <summary>The largest magnitude an anchor fraction may have.</summary>
    private const double MaxFraction = 100d;

    /// <summary>The largest magnitude a coordinate of a <see cref="FractionPoint"/> may have.</summary>
    private const double MaxPointFraction = 10d;

    /// <summary>The pattern of a baseline or exact anchor point, for schemas.</summary>
    public const string AnchorPointPattern = "(first-baseline|last-baseline) +-?[0-9]+(\\.[0-9]+)?|at\\( *-?[0-9]+(\\.[0-9]+)? *[ ,] *-?[0-9]+(\\.[0-9]+)? *\\)";

    /// <summary>The built-in label sheets by id.</summary>
    private static readonly Dictionary<string, LabelFormat> LabelFormatsById = new(StringComparer.OrdinalIgnoreCase)
    {
        ["avery-l7160"] = LabelFormats.Avery.L7160, ["avery-l7161"] = LabelFormats.Avery.L7161, ["avery-l7162"] = LabelFormats.Avery.L7162,
        ["avery-l7163"] = LabelFormats.Avery.L7163, ["avery-l7165"] = LabelFormats.Avery.L7165, ["avery-l7173"] = LabelFormats.Avery.L7173,
        ["avery-l7651"] = LabelFormats.Avery.L7651, ["avery-5160"] = LabelFormats.Avery.Us5160, ["avery-5163"] = LabelFormats.Avery.Us5163,
        ["avery-5167"] = LabelFormats.Avery.Us5167,
        ["zweckform-3474"] = LabelFormats.Zweckform.Z3474, ["zweckform-3475"] = LabelFormats.Zweckform.Z3475,
        ["zweckform-3651"] = LabelFormats.Zweckform.Z3651, ["zweckform-3652"] = LabelFormats.Zweckform.Z3652,
        ["zweckform-3484"] = LabelFormats.Zweckform.Z3484, ["zweckform-3425"] = LabelFormats.Zweckform.Z3425,
        ["zweckform-3427"] = LabelFormats.Zweckform.Z3427,
    };

    /// <summary>The pattern of a letter standard id.</summary>
    public const string LetterIdPattern = "[A-Za-z0-9][A-Za-z0-9._\\-]*";

    /// <summary>The pattern of a <c>standard:zone</c> key.</summary>
    public const string ZoneKeyPattern = "[A-Za-z0-9][A-Za-z0-9._\\-]*:[A-Za-z0-9][A-Za-z0-9._\\-]*";

    /// <summary>The pattern of a label format id.</summary>
    public const string LabelFormatIdPattern = "[A-Za-z0-9][A-Za-z0-9._\\-]*";

    /// <summary>Checks a transform function list such as <c>rotate(30deg) skew(10 5)</c> and returns its trimmed text, or throws.</summary>
    public static object Transform(string value)
    {
        // ParseCss runs only so that a malformed list throws here, at its own attribute; the
        // matrix it builds is discarded. MaxFraction is passed as both of its numeric arguments.
        PdfMatrix3D.ParseCss(value, MaxFraction, MaxFraction);
        // Callers get the trimmed text rather than the parsed matrix.
        return value.Trim();
    }

    /// <summary>Reads and validates a <c>transform-origin</c> value — <c>center</c>, two fractions, or two lengths
    /// that may mix — throwing the <c>origin:</c> diagnostic on anything else. Like <see cref="Transform"/>, the result
    /// rides in the style table as the raw text: the origin is fixed by the box size and so resolved where the element's
    /// path is built, not here — but it is checked here, so a broken origin still reaches the compile error list at its
    /// own attribute.</summary>
    public static object TransformOrigin(string value)
    {
        // Resolve is called only for its exception; the point it returns is dropped. The
        // MaxFraction by MaxFraction rectangle gives it a box of some size to measure against,
        // because the element's real box is not known at this stage.
        Layout.Engine.TransformOrigin.Resolve(value, new Layout.Engine.Rect(0, 0, MaxFraction, MaxFraction));
        // The trimmed text, not a resolved point, is what the style table keeps.
        return value.Trim();
    }

    /// <summary>Every named colour this library accepts, so a compile error can list them all.</summary>
    public static IReadOnlyCollection<string> ColorNames => Named.Keys;

    /// <summary>Reads a length to PDF points. A bare number counts as points; <c>mm</c>, <c>cm</c>, <c>in</c> and
    /// <c>px</c> are accepted, following the CSS pixel convention of 1/96 inch (0.75pt).</summary>
    /// <remarks>An absolute length can only be absolute, so a percentage here is a compile error rather than a silent
    /// mistake. A box dimension may be relative, and reaches <see cref="RelativeLength"/> instead.</remarks>
    public static double Length(string value)
    {
        // Surrounding whitespace is trimmed once. After a suffix is cut, TrimEnd below also allows
        // a space before it, so "20 mm" reads like 20mm.
        var text = value.Trim().AsSpan();
        double scale = 1;
        // Units are matched case-insensitively and at most one is cut. The factors convert to
        // points: 20mm is 20 × 72 / 25.4 ≈ 56.69pt, 2.54cm and 1in are both 72pt, and 96px is
        // 72pt.
        if (text.EndsWith("mm", StringComparison.OrdinalIgnoreCase)) { scale = 72.0 / 25.4; text = text[..^2]; }
        else if (text.EndsWith("cm", StringComparison.OrdinalIgnoreCase)) { scale = 72.0 / 2.54; text = text[..^2]; }
        else if (text.EndsWith("in", StringComparison.OrdinalIgnoreCase)) { scale = 72; text = text[..^2]; }
        else if (text.EndsWith("px", StringComparison.OrdinalIgnoreCase)) { scale = 72.0 / 96.0; text = text[..^2]; }
        else if (text.EndsWith("pt", StringComparison.OrdinalIgnoreCase)) { text = text[..^2]; }

        // NumberStyles.Float allows a sign and an exponent but no group separator, so 1,5mm is
        // refused. TryParse accepts NaN and Infinity spelled out, and turns a number too large for
        // a double into infinity; IsFinite refuses all three. An em or % suffix is never cut
        // above, so it makes the parse fail, which keeps relative lengths out of here.
        if (!double.TryParse(text.TrimEnd(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
            throw new FormatException($"'{value}' is not a length; write a number with an optional unit pt, mm, cm, in or px, for example 20mm or 10.5pt.");

        // A bare number and pt keep a scale of 1. A negative length is returned as read.
        return number * scale;
    }

    /// <summary>Reads a box dimension: an absolute length, or a share of the enclosing box. <c>%</c> is a share of the
    /// height for a vertical offset and of the width everywhere else; <c>em</c> is the box's own type size, so
    /// <c>margin-left: 2em</c> indents by two lines. <c>rem</c> is really written with its own suffix — <c>2rem</c> is not
    /// two <c>em</c>s — so it is carved out here rather than taken until the preceding <c>e</c>.</summary>
    /// <exception cref="FormatException">The text is none of the three.</exception>
    public static Length RelativeLength(string value)
    {
        var text = value.Trim().AsSpan();

        // % is tested first and matched ordinally. em is matched case-insensitively, so 2EM reads
        // as two em. Anything ending in rem, like every other suffix, goes to Length as an
        // absolute length, where rem is no known unit and the parse fails.
        var unit = text.EndsWith("%", StringComparison.Ordinal) ? LengthUnit.Percent
            : text.EndsWith("em", StringComparison.OrdinalIgnoreCase) && !text.EndsWith("rem", StringComparison.OrdinalIgnoreCase) ? LengthUnit.Em
            : LengthUnit.Point;
        // The original value is passed on, not the trimmed span, so Length does its own trimming
        // and its error quotes what was written.
        if (unit == LengthUnit.Point) return (Length)Length(value);

        // The suffix is one character for % and two for em.
        var digits = unit == LengthUnit.Percent ? 1 : 2;
        // TrimEnd lets a space stand before the suffix, as in 5 % or 1.5 em. A bare % or em leaves
        // nothing to parse and is refused. IsFinite shuts out NaN, Infinity and numbers too large
        // for a double. 1.5em becomes Length(1.5, Em) and 5% becomes Length(5, Percent), with the
        // number kept as written.
        if (!double.TryParse(text[..^digits].TrimEnd().ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
            throw new FormatException($"'{value}' is not a length; write a number with an optional unit pt, mm, cm, in, px, em or %, for example 20mm, 1.5em or 5%.");
        return new Length(number, unit);
    }

    /// <summary>Reads a minimum height: a length or an <c>em</c>, zero or more. A percentage has nothing it could be a
    /// share of, so it is a compile error rather than a silent zero.</summary>
    public static Length MinHeight(string value)
    {
        var length = RelativeLength(value);
        // A percentage is refused after RelativeLength has accepted it, so the message can say why
        // instead of only listing units.
        if (length.Unit == LengthUnit.Percent)
            throw new FormatException($"'{value}' is a percentage, but a minimum height has nothing it could be a share of; write a length such as 8mm, 24pt or 1.5em.");
        if (!double.IsFinite(length.Value)) throw new FormatException($"'{value}' is too large for a minimum height.");
        // Zero is allowed; only a value below zero is refused, so -0 passes as zero.
        if (length.Value < 0) throw new FormatException($"'{value}' must be zero or more.");

        return length;
    }

    /// <summary>Reads a plain number. A leading sign and a decimal point are accepted.</summary>
    public static double Number(string value)
    {
        // The span is trimmed before parsing. NumberStyles.Float admits a sign, a decimal point
        // and an exponent but no group separator, so 1,4 is refused. IsFinite shuts out NaN,
        // Infinity and overflow to infinity.
        if (!double.TryParse(value.AsSpan().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
            throw new FormatException($"'{value}' is not a number; write it with a dot as decimal separator, for example 1.4.");

        return number;
    }

    /// <summary>Reads an integer.</summary>
    public static int Integer(string value)
    {
        // NumberStyles.Integer allows only a sign and surrounding whitespace. 1.0, 1e3 and a value
        // beyond Int32's range all fail TryParse and get the same message.
        if (!int.TryParse(value.AsSpan().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) throw new FormatException($"'{value}' is not a whole number.");
        return number;
    }

    /// <summary>Reads an XML Schema Boolean. Anything other than <c>true</c> or <c>false</c> is rejected, because a
    /// numeral is the old AXaml's notation and letting it through would leave two spellings in every template.</summary>
    public static bool Boolean(string value) => value.Trim() switch
    {
        "true" => true,
        "false" => false,
        _ => throw new FormatException($"'{value}' is not a Boolean; write true or false."),
    };

    /// <summary>Reads a colour: <c>#rgb</c>, <c>#rrggbb</c>, <c>rgb(r, g, b)</c> with components from 0 to 255,
    /// <c>gray(0.9)</c> with one component from 0 to 1, or a colour name from <see cref="Named"/>.</summary>
    public static PdfColor Color(string value)
    {
        var text = value.Trim();
        // Any text starting with # is handed to FromHex whole and never reaches the name table or
        // the function forms.
        if (text.StartsWith('#')) return DeviceRgb.FromHex(text);
        // Named compares case-insensitively, so Black and SURFACE-50 match. The names are stored
        // as hex and read through the same FromHex path.
        if (Named.TryGetValue(text, out var hex)) return DeviceRgb.FromHex(hex);

        // Function matches the name case-insensitively and needs the closing bracket at the very
        // end. It returns the inner text untrimmed.
        var rgb = Function(text, "rgb");
        if (rgb is not null)
        {
            // Only commas separate components. rgb(255 0 0) yields one part and fails the count
            // test. It is not a gray( call either, so it ends at the general colour message.
            var parts = rgb.Split(',');
            // A wrong count falls through instead of throwing here, so the error lists every
            // accepted form.
            if (parts.Length == 3)
            {
                // Each part is checked against 0..255 in Component. Decimals are allowed, so
                // rgb(127.5, 0, 0) is accepted.
                var red = Component(parts[0], 255, value);
                var green = Component(parts[1], 255, value);
                var blue = Component(parts[2], 255, value);
                // Components are mapped to 0..1 by dividing by 255: rgb(255, 128, 0) gives 1,
                // about 0.502 and 0.
                return DeviceRgb.Of(red / 255, green / 255, blue / 255);
            }
        }

        var gray = Function(text, "gray");
        // The single component of gray( is already a fraction; it is checked against 0..1 and not
        // divided. A comma inside it makes the component fail to parse.
        if (gray is not null) return DeviceGray.Of(Component(gray, 1, value));

        throw new FormatException($"'{value}' is not a colour; write #rgb, #rrggbb, rgb(r, g, b), gray(0.9) or a name such as black, gray or surface-50.");
    }

    /// <summary>Reads a page size: a name from A0–A6, B4, B5, Letter, Legal or Tabloid, optionally followed by
    /// <c>landscape</c> or <c>portrait</c>, or a width and a height such as <c>210mm 297mm</c>.</summary>
    public static PageSize PageSize(string value)
    {
        var words = value.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length is 1 or 2 && LetterStandard.NamedPageSizes.FirstOrDefault(n => string.Equals(n.Name, words[0], StringComparison.OrdinalIgnoreCase)) is { Name: not null } named)
        {
            if (words.Length == 1) return named.Size;
            return words[1].ToLowerInvariant() switch
            {
                "landscape" => named.Size.Landscape(),
                "portrait" => named.Size.Portrait(),
                _ => throw PageSizeError(value),
            };
        }
        if (words.Length != 2) throw PageSizeError(value);
        double width, height;
        try { (width, height) = (Length(words[0]), Length(words[1])); }
        catch (FormatException) { throw PageSizeError(value); }
        // A page has an area, so neither side may be zero or less.
        return width > 0 && height > 0 ? new PageSize(width, height) : throw PageSizeError(value);
    }

    /// <summary>Reads one, two, three or four lengths as a margin or padding, applied like CSS: all; vertical and
    /// horizontal; top, horizontal and bottom; top, right, bottom, left.</summary>
    /// <returns>Top, right, bottom, left.</returns>
    public static (double Top, double Right, double Bottom, double Left) Margin(string value)
    {
        // Only the space character separates, so a tab or line break inside the value stays in a
        // token and makes Length fail. Each token is read by Length before the count is checked. A
        // bad unit is therefore reported before a wrong count, and a percentage is never accepted.
        var parts = value.Split([' '], StringSplitOptions.RemoveEmptyEntries).Select(Length).ToArray();
        // The tuple is top, right, bottom, left. 20mm 15mm 25mm gives top 20mm, right 15mm, bottom
        // 25mm and left 15mm, with the right value mirrored to the left. An empty or all-space
        // value has no tokens and takes the default arm, as do five or more.
        return parts.Length switch
        {
            1 => (parts[0], parts[0], parts[0], parts[0]),
            2 => (parts[0], parts[1], parts[0], parts[1]),
            3 => (parts[0], parts[1], parts[2], parts[1]),
            4 => (parts[0], parts[1], parts[2], parts[3]),
            _ => throw new FormatException($"'{value}' is not a margin; write one to four lengths, as in CSS: 20mm, or 20mm 15mm, or 20mm 15mm 25mm 15mm."),
        };
    }

    /// <summary>Reads one or two relative lengths as a left and right pair: one for both sides, or left then right.</summary>
    public static (Length Left, Length Right) RelativePair(string value)
    {
        // Splitting works as in Margin, but each token may be relative, so 5% 2em is accepted. A
        // single value stands for both sides.
        var parts = value.Split([' '], StringSplitOptions.RemoveEmptyEntries).Select(RelativeLength).ToArray();
        return parts.Length switch
        {
            1 => (parts[0], parts[0]),
            2 => (parts[0], parts[1]),
            _ => throw new FormatException($"'{value}' is not one or two lengths."),
        };
    }

    /// <summary>Reads a horizontal alignment.</summary>
    public static Align Align(string value) => value.Trim() switch
    {
        "left" => Layout.Align.Left,
        "center" => Layout.Align.Center,
        "right" => Layout.Align.Right,
        "justify" => Layout.Align.Justify,
        _ => throw Choice(value, AlignValues),
    };

    /// <summary>Reads a vertical alignment.</summary>
    public static VerticalAlign Vertical(string value) => value.Trim() switch
    {
        "top" => VerticalAlign.Top,
        "middle" => VerticalAlign.Middle,
        "bottom" => VerticalAlign.Bottom,
        _ => throw Choice(value, VerticalValues),
    };

    /// <summary>Reads a built-in letter standard by its id.</summary>
    public static LetterStandard Letter(string value) => LetterStandards.Find(value) ?? throw Choice(value, LetterValues);

    /// <summary>Reads an inline image's vertical alignment from <see cref="InlineAlignValues"/>.</summary>
    public static Layout.Engine.InlineAlign InlineAlign(string value) => value.Trim() switch
    {
        "baseline" => Layout.Engine.InlineAlign.Baseline,
        "middle" => Layout.Engine.InlineAlign.Middle,
        "text-top" => Layout.Engine.InlineAlign.TextTop,
        "text-bottom" => Layout.Engine.InlineAlign.TextBottom,
        _ => throw Choice(value, InlineAlignValues),
    };

    /// <summary>Reads a built-in label sheet by its id from <see cref="LabelFormatValues"/>.</summary>
    public static LabelFormat LabelFormat(string value)
        => LabelFormatsById.TryGetValue(value.Trim(), out var format) ? format : throw Choice(value, LabelFormatValues);

    /// <summary>Reads a label sheet by its id, trying the document's own label formats first, compared
    /// case-insensitively after a trim, and then the built-in ones.</summary>
    public static LabelFormat LabelFormat(string value, IReadOnlyDictionary<string, LabelFormat> custom)
    {
        // The key is trimmed once; each custom id is trimmed at comparison time, so ids declared
        // with stray spaces still match.
        var key = value.Trim();
        // The dictionary's own comparer is not relied on. Every entry is compared by hand, with
        // both sides trimmed and case ignored. An entry with a null id or a null format is
        // skipped. A custom id equal to a built-in one shadows the built-in sheet.
        foreach (var (id, format) in custom)
            if (string.Equals(id?.Trim(), key, StringComparison.OrdinalIgnoreCase) && format is not null) return format;

        // The error lists the document's ids sorted ordinally, as written, and then the built-in
        // ids.
        return LabelFormatsById.TryGetValue(key, out var builtIn)
            ? builtIn
            : throw Choice(value, [.. custom.Keys.Order(StringComparer.Ordinal), .. LabelFormatValues]);
    }

    /// <summary>Reads a built-in window zone by its <c>standard:zone</c> key.</summary>
    public static LetterZone Zone(string value) => LetterStandards.FindZone(value) ?? throw Choice(value, ZoneValues);

    /// <summary>Reads a letter standard again, this time against a document's own
    /// <c>&lt;letter-standard&gt;</c> declarations as well as the built-in registry — so a letterhead may
    /// name one of those, and its zones may be named with a <c>standard:zone</c> key.</summary>
    public static ILetterStandard Letter(string value, IReadOnlyList<ILetterStandard> custom)
    {
        // The document's own standards are searched first, so one that declares a built-in id
        // takes that id's place.
        var found = FindCustom(value, custom) ?? LetterStandards.Find(value);
        // The error names the custom ids in declaration order, followed by the built-in ones.
        return found ?? throw Choice(value, [.. custom.Select(static s => s.Id), .. LetterValues]);
    }

    /// <inheritdoc cref="Zone(string)" />
    /// <param name="custom">The document's own letter standards; a <paramref name="value"/> prefixed with one of their
    /// ids, as in <c>standard:zone</c>, is looked up among that standard's zones, anything else among the built-in ones.</param>
    public static LetterZone Zone(string value, IReadOnlyList<ILetterStandard> custom)
    {
        // The first colon splits the key, and the zone name is everything after it, so any further
        // colon stays part of the name. A colon at position 0 means there is no standard id, and
        // the custom search is skipped.
        var separator = value.IndexOf(':', StringComparison.Ordinal);
        // When the prefix names a custom standard, the zone is looked up only there. A miss throws
        // and never falls back to a built-in standard with the same id.
        if (separator > 0 && FindCustom(value[..separator], custom) is { } standard)
        {
            // The zone name is trimmed and compared case-insensitively, like the standard id.
            var name = value[(separator + 1)..].Trim();
            return standard.Zones.FirstOrDefault(z => string.Equals(z.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new FormatException($"The letter standard '{standard.Id}' has no zone '{name}'; use one of {string.Join(", ", standard.Zones.Select(static z => z.Name))}.");
        }

        // Anything without a custom prefix goes to the built-in registry as the whole, untrimmed
        // value. The error lists every custom standard:zone key before the built-in keys.
        return LetterStandards.FindZone(value)
            ?? throw Choice(value, [.. custom.SelectMany(static s => s.Zones.Select(z => $"{s.Id}:{z.Name}")), .. ZoneValues]);
    }

    /// <summary>The document's letter standard with <paramref name="id"/>, compared the way a letter standard id
    /// is — case-insensitively, after a <c>trim</c> — or null if it declares none.</summary>
    private static ILetterStandard? FindCustom(string id, IReadOnlyList<ILetterStandard> custom)
    {
        // Trimming here covers both callers: the whole value from Letter and the part before the
        // colon from Zone.
        var key = id.Trim();
        // Null entries are skipped and the first match in list order wins, so a repeated id
        // resolves to its earlier declaration. The stored Id is compared as it stands, without a
        // trim.
        return custom.FirstOrDefault(s => s is not null && string.Equals(s.Id, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Reads the OMR mark height, or null for <c>none</c>.</summary>
    public static OmrMarks Omr(string value) => value.Trim() switch
    {
        "none" => null!,
        "sixth-inch" => OmrMarks.SixthInch,
        "eighth-inch" => OmrMarks.EighthInch,
        _ => throw Choice(value, OmrValues),
    };

    /// <summary>Reads the digit a page's OMR marks count in, from 0 to 4.</summary>
    public static int OmrSequence(string value)
    {
        // The position in OmrSequenceValues is the digit itself, because that array holds "0" to
        // "4" in order. Reordering or extending the array changes what every value reads as. Only
        // those five exact strings match after the trim, so "03" or "+3" is refused.
        var index = Array.IndexOf(OmrSequenceValues, value.Trim());
        return index < 0 ? throw Choice(value, OmrSequenceValues) : index;
    }

    /// <summary>Reads the parity of the OMR marks.</summary>
    public static OmrParity OmrParity(string value) => value.Trim() switch
    {
        "none" => Layout.Letters.OmrParity.None,
        "even" => Layout.Letters.OmrParity.Even,
        "odd" => Layout.Letters.OmrParity.Odd,
        _ => throw Choice(value, OmrParityValues),
    };

    /// <summary>Reads an inserter code shape: <c>square</c>, <c>rectangular</c>, or <c>none</c>.</summary>
    /// <returns><c>null</c> for <c>none</c>, which means no inserter code.</returns>
    public static InserterSymbol? InserterCode(string value) => value.Trim() switch
    {
        "none" => null,
        "square" => InserterSymbol.Preset(rectangular: false),
        "rectangular" => InserterSymbol.Preset(rectangular: true),
        _ => throw Choice(value, InserterCodeValues),
    };

    /// <summary>Reads an inserter job id.</summary>
    public static string InserterJob(string value) =>
        value.Trim() is { Length: > 0 } r && InserterSymbol.IsJobId(r) ? r : throw new FormatException($"'{value}' is not a job id; use 1 to 8 digits, such as 17.");

    /// <summary>
    /// Reads the OMR edge, left or right, matched case-sensitively after a trim.
    /// </summary>
    public static OmrEdge OmrEdge(string value) => value.Trim() switch
    {
        "left" => Layout.Letters.OmrEdge.Left,
        "right" => Layout.Letters.OmrEdge.Right,
        _ => throw Choice(value, OmrEdgeValues),
    };

    /// <summary>Reads which marks a letter's flags draw. A bitmask would make <c>"fold|punch"</c> spellable, but the
    /// flag is about one kind of mark at a time each way, so a word is the whole choice.</summary>
    public static LetterMarks LetterMarks(string value) => value.Trim() switch
    {
        "all" => Layout.Letters.LetterMarks.All,
        "fold" => Layout.Letters.LetterMarks.Fold,
        "punch" => Layout.Letters.LetterMarks.Punch,
        "none" => Layout.Letters.LetterMarks.None,
        _ => throw Choice(value, LetterMarksValues),
    };

    /// <summary>Reads an anchor point: a named anchor, a text run's baseline with an optional fraction —
    /// <c>first-baseline 0.1</c>, <c>last-baseline -1</c> — or an exact point, <c>at(0.25 0.35)</c>.</summary>
    /// <returns>An <see cref="AnchorPoint"/>: a named <see cref="Layout.Anchor"/>, a baseline position, or the exact point.</returns>
    public static object AnchorPoint(string value)
    {
        var text = value.Trim();
        // The keywords are matched ordinally, so First-Baseline does not match. It falls through
        // to the named anchors and ends at the anchor-point message.
        if (text.StartsWith("first-baseline", StringComparison.Ordinal) || text.StartsWith("last-baseline", StringComparison.Ordinal))
        {
            // The text is known to start with one of the two keywords, so false here means
            // last-baseline.
            var first = text.StartsWith("first", StringComparison.Ordinal);
            var rest = text[(first ? "first-baseline" : "last-baseline").Length..];
            // When anything follows the keyword, it must start with a space. So first-baseline0.5
            // is refused with a hint instead of being read as a fraction, and a longer word such
            // as first-baselines is refused the same way.
            if (rest.Length > 0 && rest[0] != ' ') throw new FormatException($"'{value}' is not an anchor point; put a space between the baseline and its fraction, such as last-baseline 1.");
            var number = rest.Trim();
            // With nothing after the keyword the fraction is 0: first-baseline reads as
            // FirstBaseline(0), and last-baseline -1 reads as LastBaseline(-1).
            var fraction = number.Length == 0 ? 0 : Fraction(number, value);
            return first ? Layout.AnchorPoint.FirstBaseline(fraction) : Layout.AnchorPoint.LastBaseline(fraction);
        }

        // Both the opening at( and the closing bracket are required. at(0.25 0.35 without its
        // bracket falls through to the named anchors and fails there with the general message.
        if (text.StartsWith("at(", StringComparison.Ordinal) && text.EndsWith(')'))
        {
            // text[3..^1] is what lies between the brackets. Spaces and commas both separate, in
            // any mix, so at(0.25 0.35), at(0.25,0.35) and at( 0.25 , 0.35 ) give the same two
            // parts.
            var parts = text[3..^1].Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) throw new FormatException($"'{value}' is not an anchor point; write at(x y) with two fractions, such as at(0.25 1).");
            // Each coordinate goes through Fraction. It is therefore limited to ±MaxFraction
            // (100), not the ±10 of FractionPoint, and may not be written with an exponent.
            return Layout.AnchorPoint.At(Fraction(parts[0], value), Fraction(parts[1], value));
        }

        // A named anchor comes back as a boxed Anchor, while the other two forms come from
        // Layout.AnchorPoint's factories. That is why the return type is object and a caller has
        // to test what it got.
        try
        {
            return Anchor(text);
        }
        catch (FormatException)
        {
            // Anchor's own Choice message would list only the named anchors, so it is replaced by
            // one that names all three forms.
            throw new FormatException($"'{value}' is not an anchor point; use one of {string.Join(", ", AnchorValues)}, first-baseline or last-baseline with an optional fraction (last-baseline 1), or at(x y).");
        }
    }

    /// <summary>Reads one anchor coordinate: decimal digits with an optional sign and decimal point, no exponent,
    /// between -<see cref="MaxFraction"/> and <see cref="MaxFraction"/>.</summary>
    private static double Fraction(string text, string value)
    {
        // Only a leading minus is stripped. A plus sign stays in the whole part and fails the
        // digit check, so +1 is refused, and a lone - leaves an empty whole part.
        var rest = text.StartsWith('-') ? text.AsSpan(1) : text.AsSpan();
        var point = rest.IndexOf('.');
        var whole = point < 0 ? rest : rest[..point];
        // Without a point the fractional part is empty, and it is never examined, because point is
        // negative.
        var fraction = point < 0 ? [] : rest[(point + 1)..];
        // The digit checks run before TryParse because AllowDecimalPoint alone would accept .5 and
        // 5., and this reader refuses both. The whole part must have at least one digit, and a
        // written point must be followed by at least one digit. In 1.2.3 the fractional part is
        // 2.3, which fails the digit check. No exponent, whitespace or group separator gets past
        // these checks.
        if (whole.Length == 0 || !IsDigits(whole) || point >= 0 && (fraction.Length == 0 || !IsDigits(fraction)) ||
            !double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
            throw new FormatException($"'{text}' in '{value}' is not a number; anchor fractions are written like 0.25.");
        // Both ends are inclusive: -100 and 100 are accepted, 100.5 is not. A digit string too
        // long for a double parses as infinity and is refused here with the too-large message.
        return Math.Abs(number) <= MaxFraction
            ? number
            : throw new FormatException($"'{text}' in '{value}' is too large; anchor fractions lie between -{MaxFraction} and {MaxFraction}.");
    }

    /// <summary>Whether <paramref name="text"/> is nothing but ASCII decimal digits.</summary>
    private static bool IsDigits(ReadOnlySpan<char> text)
    {
        // Only ASCII '0' to '9' pass; char.IsDigit would also admit the digits of other scripts.
        // An empty span returns true, so both callers in Fraction test the length before calling.
        foreach (var character in text)
            if (character is < '0' or > '9') return false;

        return true;
    }

    /// <summary>Reads an anchor — one of the nine corners, edges or centre of a page.</summary>
    public static Anchor Anchor(string value) => value.Trim() switch
    {
        "top-left" => Layout.Anchor.TopLeft,
        "top-center" or "top" => Layout.Anchor.TopCenter,
        "top-right" => Layout.Anchor.TopRight,
        "left-middle" or "left" => Layout.Anchor.LeftMiddle,
        "center" => Layout.Anchor.Center,
        "right-middle" or "right" => Layout.Anchor.RightMiddle,
        "bottom-left" => Layout.Anchor.BottomLeft,
        "bottom" or "bottom-center" => Layout.Anchor.BottomCenter,
        "bottom-right" => Layout.Anchor.BottomRight,
        _ => throw Choice(value, AnchorValues),
    };

    /// <summary>Reads a <c>select</c> — <c>all</c>, <c>odd</c> or <c>even</c> — to the predicate a placement takes.</summary>
    public static Func<PageInfo, bool>? RegionPage(string value) => value.Trim() switch
    {
        "all" => null,
        "odd" => p => p.IsOdd,
        "even" => p => p.IsEven,
        _ => throw Choice(value, RegionPageValues),
    };

    /// <summary>Reads an anchor box — a placed element's outer border box, or its content box inside its border and margin.</summary>
    public static AnchorBox Box(string value) => value.Trim() switch
    {
        "border" => Layout.AnchorBox.Border,
        "content" => Layout.AnchorBox.Content,
        _ => throw Choice(value, BoxValues),
    };

    /// <summary>Reads a target fragment — the first, last, or every (clone onto each) fragment of a placed connector's endpoint id.</summary>
    public static TargetFragment Fragment(string value) => value.Trim() switch
    {
        "first" => TargetFragment.First,
        "last" => TargetFragment.Last,
        "every" => TargetFragment.Every,
        _ => throw Choice(value, FragmentValues),
    };

    /// <summary>Reads a <see cref="ZOrder"/>, front or behind.</summary>
    public static ZOrder ZOrder(string value) => value.Trim() switch
    {
        "front" => Layout.ZOrder.InFront,
        "behind" => Layout.ZOrder.Behind,
        _ => throw Choice(value, ZOrderValues),
    };

    /// <summary>Reads a <see cref="ConnectorRouting"/>, straight, orthogonal, or curved.</summary>
    public static ConnectorRouting Routing(string value) => value.Trim() switch
    {
        "straight" => ConnectorRouting.Straight,
        "orthogonal" => ConnectorRouting.Orthogonal,
        "curved" => ConnectorRouting.Curved,
        _ => throw Choice(value, RoutingValues),
    };

    /// <summary>Reads a <see cref="ConnectorArrow"/>, none, end, start, or both.</summary>
    public static ConnectorArrow Arrow(string value) => value.Trim() switch
    {
        "none" => ConnectorArrow.None,
        "end" => ConnectorArrow.End,
        "start" => ConnectorArrow.Start,
        "both" => ConnectorArrow.Both,
        _ => throw Choice(value, ArrowValues),
    };

    /// <summary>Reads a <see cref="PdfDashStyle"/>, solid, dashed, or dotted.</summary>
    public static PdfDashStyle Dash(string value) => value.Trim() switch
    {
        "solid" => PdfDashStyle.Solid,
        "dashed" => PdfDashStyle.Dashed,
        "dotted" => PdfDashStyle.Dotted,
        _ => throw Choice(value, DashValues),
    };

    /// <summary>Reads a list marker spelling from <see cref="ListMarkerValues"/>.</summary>
    /// <returns>The spelling, as it is to be matched back to a declared marker style.</returns>
    public static string ListMarker(string value)
        => Array.IndexOf(ListMarkerValues, value.Trim()) < 0 ? throw Choice(value, ListMarkerValues) : value.Trim();

    /// <summary>Reads a <see cref="BorderStyle"/>, solid, dashed, dotted, double, groove, ridge, inset or outset.</summary>
    public static BorderStyle BorderStyle(string value) => value.Trim() switch
    {
        "solid" => Layout.BorderStyle.Solid,
        "dashed" => Layout.BorderStyle.Dashed,
        "dotted" => Layout.BorderStyle.Dotted,
        "double" => Layout.BorderStyle.DoubleLine,
        "groove" => Layout.BorderStyle.Groove,
        "ridge" => Layout.BorderStyle.Ridge,
        "inset" => Layout.BorderStyle.Inset,
        "outset" => Layout.BorderStyle.Outset,
        _ => throw Choice(value, BorderStyleValues),
    };

    /// <summary>Reads how an element's box decoration continues across the breaks of an overflow story — the three values
    /// CSS Fragmentation names: whole on every fragment, present only at the outer ends, or drawn flat with nothing at
    /// the seam.</summary>
    public static BoxSplit BoxSplit(string value) => value.Trim() switch
    {
        "none" => Layout.BoxSplit.None,
        "closed" => Layout.BoxSplit.Closed,
        "open" => Layout.BoxSplit.Open,
        _ => throw Choice(value, BoxSplitValues),
    };

    /// <summary>The closed vocabulary of a side: left, right or center.</summary>
    public static string[] SideValues { get; } = ["left", "right", "center"];

    /// <summary>The closed vocabulary of a float's <c>shape</c>.</summary>
    public static string[] FloatShapeValues { get; } = ["rectangle", "ellipse", "polygon"];

    /// <summary>The closed vocabulary of <c>border-bearers</c> — what frames a barcode beyond its own
    /// symbology.</summary>
    public static string[] BearerValues { get; } = ["none", "top-bottom", "frame"];

    /// <summary>Reads a <see cref="Barcodes.BearerBars"/> from <see cref="BearerValues"/>.</summary>
    public static Barcodes.BearerBars Bearers(string value) => value.Trim() switch
    {
        "none" => Barcodes.BearerBars.None,
        "top-bottom" => Barcodes.BearerBars.TopAndBottom,
        "frame" => Barcodes.BearerBars.Frame,
        _ => throw Choice(value, BearerValues),
    };

    /// <summary>The closed vocabulary of <c>gtin-dimensions=</c>: a GS1 size bucket's name, or <c>none</c> for
    /// no GS1 dimension rule at all.</summary>
    public static string[] BarcodeDimensionsValues { get; } = ["retail-pos", "retail-pos-ean8", "retail-distribution", "distribution-itf14", "logistics", "healthcare", "direct-part-marking", "none"];

    /// <summary>Reads a <see cref="Barcodes.BarcodeDimensions"/> from <see cref="BarcodeDimensionsValues"/> — the
    /// bucket a GS1 symbol's footprint is checked against, or <c>null</c> for <c>none</c>.</summary>
    public static Barcodes.BarcodeDimensions? BarcodeDimensions(string value) => value.Trim() switch
    {
        "retail-pos" => Barcodes.BarcodeDimensions.Gs1RetailPos,
        "retail-pos-ean8" => Barcodes.BarcodeDimensions.Gs1RetailPosEan8,
        "retail-distribution" => Barcodes.BarcodeDimensions.Gs1RetailAndDistribution,
        "distribution-itf14" => Barcodes.BarcodeDimensions.Gs1DistributionItf14,
        "logistics" => Barcodes.BarcodeDimensions.Gs1Logistics,
        "healthcare" => Barcodes.BarcodeDimensions.Gs1Healthcare,
        "direct-part-marking" => Barcodes.BarcodeDimensions.Gs1DirectPartMarking,
        "none" => null,
        _ => throw Choice(value, BarcodeDimensionsValues),
    };

    /// <summary>The closed vocabulary of <c>gtin-size-warn</c> — the handling of a GS1 footprint that misses
    /// its dimension bucket.</summary>
    public static string[] BarcodeSizeCheckValues { get; } = ["warn", "error", "ignore"];

    /// <summary>Reads a <see cref="Barcodes.BarcodeSizeCheck"/> from <see cref="BarcodeSizeCheckValues"/>.</summary>
    public static Barcodes.BarcodeSizeCheck BarcodeSizeCheck(string value) => value.Trim() switch
    {
        "warn" => Barcodes.BarcodeSizeCheck.Warn,
        "error" => Barcodes.BarcodeSizeCheck.Error,
        "ignore" => Barcodes.BarcodeSizeCheck.Ignore,
        _ => throw Choice(value, BarcodeSizeCheckValues),
    };

    /// <summary>The closed vocabulary of a frame's <c>word-break</c>: <c>spelling</c> or <c>dictionary</c>.</summary>
    public static string[] WordBreakValues { get; } = ["spelling", "dictionary"];

    /// <summary>Reads the word-break mode: true for <c>dictionary</c>, false for <c>spelling</c>.</summary>
    public static bool WordBreaks(string value) => value.Trim() switch
    {
        "spelling" => false,
        "dictionary" => true,
        _ => throw Choice(value, WordBreakValues),
    };

    /// <summary>The closed vocabulary of <c>footnote-numbering</c> — the scope a footnote's number counts
    /// across.</summary>
    public static string[] FootnoteNumberingValues { get; } = ["document", "chapter", "page"];

    /// <summary>Reads a <see cref="FootnoteNumbering"/> from <see cref="FootnoteNumberingValues"/>; the match is
    /// case-sensitive.</summary>
    public static FootnoteNumbering FootnoteNumbering(string value) => value.Trim() switch
    {
        "document" => Layout.FootnoteNumbering.Document,
        "chapter" => Layout.FootnoteNumbering.Chapter,
        "page" => Layout.FootnoteNumbering.Page,
        _ => throw Choice(value, FootnoteNumberingValues),
    };

    /// <summary>The closed vocabulary of <c>endnote-placement</c> — whether endnotes gather at the end of
    /// their list, or (chapter scope only) at the end of each chapter.</summary>
    public static string[] EndnotePlacementValues { get; } = ["lists", "chapter"];

    /// <summary>Reads an <see cref="EndnotePlacement"/> from <see cref="EndnotePlacementValues"/>.</summary>
    public static EndnotePlacement EndnotePlacement(string value) => value.Trim() switch
    {
        "lists" => Layout.EndnotePlacement.Lists,
        "chapter" => Layout.EndnotePlacement.Chapter,
        _ => throw Choice(value, EndnotePlacementValues),
    };

    /// <summary>The closed vocabulary of <c>fold</c>: bi-fold, tri-fold or z-fold.</summary>
    public static string[] FoldValues { get; } = ["bi-fold", "tri-fold", "z-fold"];

    /// <summary>Reads a <see cref="FoldKind"/> from <see cref="FoldValues"/>.</summary>
    public static FoldKind Fold(string value) => value.Trim() switch
    {
        "bi-fold" => FoldKind.BiFold,
        "tri-fold" => FoldKind.TriFold,
        "z-fold" => FoldKind.ZFold,
        _ => throw Choice(value, FoldValues),
    };

    /// <summary>The closed vocabulary of <c>&lt;text&gt;</c>'s <c>wrap</c>: how many sides a running text flows
    /// past. Free on the largest remaining side, down on a side, around both, or above and below what it avoids.</summary>
    public static string[] TextWrapValues { get; } = ["largest", "left", "right", "both", "top-and-bottom"];

    /// <summary>Reads a <see cref="TextWrap"/> from <see cref="TextWrapValues"/>.</summary>
    public static TextWrap TextWrap(string value) => value.Trim() switch
    {
        "largest" => Layout.TextWrap.Largest,
        "left" => Layout.TextWrap.Left,
        "right" => Layout.TextWrap.Right,
        "both" => Layout.TextWrap.Both,
        "top-and-bottom" => Layout.TextWrap.TopAndBottom,
        _ => throw Choice(value, TextWrapValues),
    };

    /// <summary>The closed vocabulary of a notice's <c>kind</c> — its severity.</summary>
    public static string[] NoticeLevelValues { get; } = ["danger", "warning", "caution", "notice"];

    /// <summary>Reads a <see cref="NoticeLevel"/> from <see cref="NoticeLevelValues"/>.</summary>
    public static NoticeLevel NoticeLevel(string value) => value.Trim() switch
    {
        "danger" => Layout.NoticeLevel.Danger,
        "warning" => Layout.NoticeLevel.Warning,
        "caution" => Layout.NoticeLevel.Caution,
        "notice" => Layout.NoticeLevel.Notice,
        _ => throw Choice(value, NoticeLevelValues),
    };

    /// <summary>The closed vocabulary of a story's <c>on-overflow</c> — what running past its last receptor
    /// means: refused naming the story, or cut.</summary>
    public static string[] StoryOverflowValues { get; } = ["fail", "clip"];

    /// <summary>Reads a <see cref="Side"/> from <see cref="SideValues"/>.</summary>
    public static Side Side(string value) => value.Trim() switch
    {
        "left" => Layout.Side.Left,
        "right" => Layout.Side.Right,
        "center" => Layout.Side.Center,
        _ => throw Choice(value, SideValues),
    };

    /// <summary>The closed vocabulary of a code slot's <c>kind</c>: free text, or an EPC or Swiss payment payload.</summary>
    public static string[] QrKindValues { get; } = ["text", "epc", "swiss"];

    /// <summary>The closed vocabulary of a <c>&lt;region&gt;</c>'s <c>fit</c>: the CSS
    /// <c>object-fit</c> mapped onto an area, plus <c>none</c> for the unscaled natural size.</summary>
    public static string[] FitValues { get; } = ["cover", "contain", "stretch", "tile", "none"];

    /// <summary>The closed vocabulary of a region's fill <c>kind</c>: the procedural patterns.</summary>
    public static string[] PatternValues { get; } = ["dots", "lines", "grid", "hatch", "guilloche"];

    /// <summary>The closed vocabulary of <c>pattern-area=</c> — the rectangle a pattern lays its cells over.</summary>
    public static string[] BackgroundAreaValues { get; } = ["sheet", "content", "trim", "bleed"];

    /// <summary>Reads a <see cref="Fit"/> from <see cref="FitValues"/>.</summary>
    public static Fit Fit(string value) => value.Trim() switch
    {
        "cover" => Layout.Fit.Cover,
        "contain" => Layout.Fit.Contain,
        "stretch" => Layout.Fit.Stretch,
        "tile" => Layout.Fit.Tile,
        "none" => Layout.Fit.None,
        _ => throw Choice(value, FitValues),
    };

    /// <summary>Reads a procedural <see cref="PatternKind"/> from <see cref="PatternValues"/>.</summary>
    public static PatternKind Pattern(string value) => value.Trim() switch
    {
        "dots" => PatternKind.Dots,
        "lines" => PatternKind.Lines,
        "grid" => PatternKind.Grid,
        "hatch" => PatternKind.Hatch,
        "guilloche" => PatternKind.Guilloche,
        _ => throw Choice(value, PatternValues),
    };

    /// <summary>Reads a <see cref="BackgroundArea"/> from <see cref="BackgroundAreaValues"/>.</summary>
    public static BackgroundArea BackgroundArea(string value) => value.Trim() switch
    {
        "sheet" => Layout.BackgroundArea.Sheet,
        "content" => Layout.BackgroundArea.ContentArea,
        "trim" => Layout.BackgroundArea.Trim,
        "bleed" => Layout.BackgroundArea.Bleed,
        _ => throw Choice(value, BackgroundAreaValues),
    };

    /// <summary>The closed vocabulary of a QR error-correction level: how damaged a printed code may
    /// still be read — written lowercase, while <see cref="QrErrorCorrection" /> is the library's C# enum.</summary>
    public static string[] QrErrorCorrectionValues { get; } = ["low", "medium", "quartile", "high"];

    /// <summary>The closed vocabulary of a Swiss-QR-bill slip's <c>language</c>.</summary>
    public static string[] QrBillLanguageValues { get; } = ["en", "de", "fr", "it", "rm"];

    /// <summary>The premium barcode kinds: the GS1 DataBar family, pharmacodes and the postal RM4SCC and KIX codes.</summary>
    public static string[] PremiumBarcodeKindValues { get; } =
        ["gs1-databar", "gs1-databar-truncated", "gs1-databar-stacked", "gs1-databar-stacked-omni", "gs1-databar-limited", "gs1-databar-expanded", "gs1-databar-expanded-stacked", "pharmacode", "pharmacode-two-track", "rm4scc", "kix"];

    /// <summary>The whole <c>kind</c> vocabulary: the standard 1D and 2D symbologies, followed by the premium ones.</summary>
    public static string[] BarcodeKindValues { get; } = [.. new[] { "code128", "ean13", "ean8", "code39", "pzn", "itf", "itf14", "code93", "codabar", "msi", "gs1-128", "gs1-datamatrix", "gs1-qr", "gs1-digital-link", "datamatrix", "pdf417", "aztec", "iso15434", "hibc", "medicine-pack", "udi" }, .. PremiumBarcodeKindValues];

    /// <summary>Whether <paramref name="kind"/> is one of the <see cref="PremiumBarcodeKindValues"/>.</summary>
    public static bool IsPremiumKind(string? kind) => kind is not null && PremiumBarcodeKindValues.Contains(kind);

    /// <summary>Whether <paramref name="kind"/> carries GS1 element strings as its data.</summary>
    public static bool IsGs1DataKind(string? kind)
        => kind is "gs1-128" or "gs1-datamatrix" or "gs1-qr" or "gs1-digital-link" or "iso15434" or "gs1-databar-expanded" or "gs1-databar-expanded-stacked";

    /// <summary>Whether <paramref name="kind"/> is a two-dimensional symbology.</summary>
    public static bool IsMatrixKind(string? kind)
        => kind is "gs1-datamatrix" or "gs1-qr" or "pdf417" or "gs1-digital-link" or "datamatrix" or "aztec" or "iso15434";

    /// <summary>The closed vocabulary of an <c>&lt;outline&gt;</c>'s <c>symbol</c>.</summary>
    public static string[] BarcodeSymbolValues { get; } = ["code128", "code39", "datamatrix", "pdf417", "qr"];

    /// <summary>Reads the requested carrier of an <c>outline</c>'s fit-style gauge.</summary>
    public static string BarcodeSymbol(string value)
    {
        // The text is trimmed once so that the same string is both looked up and returned.
        var text = value.Trim();
        // Array.IndexOf compares ordinally, so the match is case-sensitive. The trimmed spelling
        // is returned, not a typed value.
        return Array.IndexOf(BarcodeSymbolValues, text) < 0 ? throw Choice(value, BarcodeSymbolValues) : text;
    }

    /// <summary>The closed vocabulary of an <c>&lt;udi&gt;</c>'s issuing agency.</summary>
    public static string[] UdiAgencyValues { get; } = ["gs1", "hibc", "ifa"];

    /// <summary>Reads a <see cref="Barcodes.UdiIssuingAgency" /> from <see cref="UdiAgencyValues" />.</summary>
    public static Barcodes.UdiIssuingAgency UdiAgency(string value) => value.Trim() switch
    {
        "gs1" => Barcodes.UdiIssuingAgency.Gs1,
        "hibc" => Barcodes.UdiIssuingAgency.Hibc,
        "ifa" => Barcodes.UdiIssuingAgency.Ifa,
        _ => throw Choice(value, UdiAgencyValues),
    };

    /// <summary>The closed vocabulary of a DataMatrix symbol's shape.</summary>
    public static string[] DataMatrixShapeValues { get; } = ["square", "rectangle", "any"];

    /// <summary>Reads a <see cref="Barcodes.DataMatrixShape" /> from <see cref="DataMatrixShapeValues" />.</summary>
    public static Barcodes.DataMatrixShape DataMatrixShape(string value) => value.Trim() switch
    {
        "square" => Barcodes.DataMatrixShape.Square,
        "rectangle" => Barcodes.DataMatrixShape.Rectangle,
        "any" => Barcodes.DataMatrixShape.Any,
        _ => throw Choice(value, DataMatrixShapeValues),
    };

    /// <summary>The closed vocabulary of a HIBC symbol's expiry date format.</summary>
    public static string[] HibcDateFormatValues { get; } = ["MMYY", "MMDDYY", "YYMMDD", "YYMMDDHH", "YYJJJ", "YYJJJHH"];

    /// <summary>Reads a <see cref="Barcodes.HibcDateFormat" /> from <see cref="HibcDateFormatValues" />.</summary>
    public static Barcodes.HibcDateFormat HibcDateFormat(string value) => value.Trim() switch
    {
        "MMYY" => Barcodes.HibcDateFormat.MonthYear,
        "MMDDYY" => Barcodes.HibcDateFormat.MonthDayYear,
        "YYMMDD" => Barcodes.HibcDateFormat.YearMonthDay,
        "YYMMDDHH" => Barcodes.HibcDateFormat.YearMonthDayHour,
        "YYJJJ" => Barcodes.HibcDateFormat.YearJulianDay,
        "YYJJJHH" => Barcodes.HibcDateFormat.YearJulianDayHour,
        _ => throw Choice(value, HibcDateFormatValues),
    };

    /// <summary>The closed vocabulary of an MSI symbol's check-digit scheme.</summary>
    public static string[] MsiCheckValues { get; } = ["none", "mod10", "mod11", "mod10-mod10", "mod11-mod10"];

    /// <summary>Reads a <see cref="Barcodes.MsiCheck" /> from <see cref="MsiCheckValues" />.</summary>
    public static Barcodes.MsiCheck MsiCheck(string value) => value.Trim() switch
    {
        "none" => Barcodes.MsiCheck.None,
        "mod10" => Barcodes.MsiCheck.Mod10,
        "mod11" => Barcodes.MsiCheck.Mod11,
        "mod10-mod10" => Barcodes.MsiCheck.Mod10Mod10,
        "mod11-mod10" => Barcodes.MsiCheck.Mod11Mod10,
        _ => throw Choice(value, MsiCheckValues),
    };

    /// <summary>The closed vocabulary of a symbol's <c>legend</c> — where its human-readable text is drawn.</summary>
    public static string[] LegendValues { get; } = ["none", "top", "bottom", "right"];

    /// <summary>Reads a printed 2D code's error-correction level.</summary>
    public static Barcodes.QrErrorCorrection QrErrorCorrection(string value) => value.Trim() switch
    {
        "low" => Barcodes.QrErrorCorrection.Low,
        "medium" => Barcodes.QrErrorCorrection.Medium,
        "quartile" => Barcodes.QrErrorCorrection.Quartile,
        "high" => Barcodes.QrErrorCorrection.High,
        _ => throw Choice(value, QrErrorCorrectionValues),
    };

    /// <summary>Reads a Swiss-QR-bill slip's <c>language</c>.</summary>
    public static Barcodes.QrBillLanguage QrBillLanguage(string value) => value.Trim() switch
    {
        "en" => Barcodes.QrBillLanguage.English,
        "de" => Barcodes.QrBillLanguage.German,
        "fr" => Barcodes.QrBillLanguage.French,
        "it" => Barcodes.QrBillLanguage.Italian,
        "rm" => Barcodes.QrBillLanguage.Romansh,
        _ => throw Choice(value, QrBillLanguageValues),
    };

    /// <summary>The closed vocabulary of a closed-shape carrier's <c>kind</c>.</summary>
    public static string[] ShapeKindValues { get; } = ["ellipse", "speech-bubble", "polygon"];

    /// <summary>The closed vocabulary of a <c>rounded=</c> band's backdrop.</summary>
    public static string[] BackdropValues { get; } = ["auto", "box", "outline", "shadow", "none"];

    /// <summary>Reads a <see cref="ShapeKind" /> from <see cref="ShapeKindValues" />.</summary>
    public static ShapeKind ShapeKind(string value) => value.Trim() switch
    {
        "ellipse" => Layout.ShapeKind.Ellipse,
        "speech-bubble" => Layout.ShapeKind.SpeechBubble,
        "polygon" => Layout.ShapeKind.Polygon,
        _ => throw Choice(value, ShapeKindValues),
    };

    /// <summary>Reads a <see cref="TextBackdrop" /> from <see cref="BackdropValues" />.</summary>
    public static TextBackdrop Backdrop(string value) => value.Trim() switch
    {
        "auto" => TextBackdrop.Auto,
        "box" => TextBackdrop.Box,
        "outline" => TextBackdrop.Outline,
        "shadow" => TextBackdrop.Shadow,
        "none" => TextBackdrop.None,
        _ => throw Choice(value, BackdropValues),
    };

    /// <summary>Reads one <c>x y</c> or <c>x, y</c> point as fractions of the box, each between
    /// -<see cref="MaxPointFraction"/> and <see cref="MaxPointFraction"/>.</summary>
    public static (double X, double Y) FractionPoint(string value)
    {
        // Spaces and commas both separate, in any mix and number, so "0.2 1.3", "0.2,1.3" and "0.2
        // , 1.3" each give two parts.
        var parts = value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        // The bound is tested as !(Math.Abs(x) <= MaxPointFraction) rather than with > because
        // every comparison with NaN is false, and this form refuses NaN as well. Infinity fails
        // the bound too. NumberStyles.Float admits an exponent, so 1e-1 reads as 0.1.
        return parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !(Math.Abs(x) <= MaxPointFraction) || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) || !(Math.Abs(y) <= MaxPointFraction)
            ? throw new FormatException($"'{value}' is not a point; write two numbers from -{MaxPointFraction} to {MaxPointFraction}, fractions of the box, such as 0.2 1.3.")
            : (x, y);
    }

    /// <summary>Reads a polygon <c>points</c> list — three to 256 <c>x y, x y, ...</c> corners, fractions of the
    /// box (<see cref="FractionPoint"/> per corner), in the given order, un-closed.</summary>
    public static IReadOnlyList<(double X, double Y)> Outline(string value)
    {
        // Commas separate corners here, so within one corner x and y must be separated by a space.
        // "0 0, 1 0, 0.5 1" gives three points, while "0, 0" splits into two one-number pieces and
        // FractionPoint refuses each. An empty piece, such as one left by a trailing comma, is
        // dropped rather than counted.
        var points = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(FractionPoint).ToList();
        // Both bounds are inclusive: 3 and 256 corners are accepted. The points keep their written
        // order, and the first is not repeated at the end.
        return points.Count is < 3 or > 256
            ? throw new FormatException($"'{value}' is not an outline; give 3 to 256 corners as fractions of the box, separated by commas, such as 0 0, 1 0, 0.5 1.")
            : points;
    }

    /// <summary>Reads path data into a <see cref="PdfPath"/>.</summary>
    public static PdfPath Path(string value) => PdfPath.Parse(value);

    /// <summary>Reads a <see cref="FloatShape"/> from <see cref="FloatShapeValues"/> — the <c>shape</c> a float
    /// registers, the contour text is shaped around.</summary>
    public static FloatShape FloatShape(string value) => value.Trim() switch
    {
        "rectangle" => Layout.FloatShape.Rectangle,
        "ellipse" => Layout.FloatShape.Ellipse,
        "polygon" => Layout.FloatShape.Polygon,
        _ => throw Choice(value, FloatShapeValues),
    };

    /// <summary>Reads an <see cref="Overflow"/> from <see cref="OverflowValues"/> — <c>fail</c>, <c>clip</c>, or
    /// <c>shrink-to-fit</c>.</summary>
    public static Overflow Overflow(string value) => value.Trim() switch
    {
        "fail" => Layout.Overflow.Fail,
        "clip" => Layout.Overflow.Clip,
        "shrink-to-fit" => Layout.Overflow.ShrinkToFit,
        _ => throw Choice(value, OverflowValues),
    };

    /// <summary>Reads a text direction.</summary>
    public static Direction Direction(string value) => value.Trim() switch
    {
        "auto" => Layout.Direction.Auto,
        "ltr" => Layout.Direction.LeftToRight,
        "rtl" => Layout.Direction.RightToLeft,
        _ => throw Choice(value, DirectionValues),
    };

    /// <summary>Reads a text progression: horizontal lines advancing down, or vertical lines advancing
    /// right-to-left or left-to-right (CSS <c>writing-mode</c>).</summary>
    public static WritingMode WritingMode(string value) => value.Trim() switch
    {
        "horizontal-tb" => Layout.WritingMode.HorizontalTopToBottom,
        "vertical-rl" => Layout.WritingMode.VerticalRightToLeft,
        "vertical-lr" => Layout.WritingMode.VerticalLeftToRight,
        _ => throw Choice(value, WritingModeValues),
    };

    /// <summary>Reads a vertical-text orientation: <c>mixed</c>, <c>upright</c> or <c>sideways</c>.</summary>
    public static TextOrientation TextOrientation(string value) => value.Trim() switch
    {
        "mixed" => Layout.TextOrientation.Mixed,
        "upright" => Layout.TextOrientation.Upright,
        "sideways" => Layout.TextOrientation.Sideways,
        _ => throw Choice(value, TextOrientationValues),
    };

    /// <summary>Reads which destinations a letter's synthesized marks are drawn on.</summary>
    public static Visibility Visibility(string value) => value.Trim() switch
    {
        "always" => Layout.Visibility.Always,
        "print" => Layout.Visibility.PrintOnly,
        "screen" => Layout.Visibility.ScreenOnly,
        _ => throw Choice(value, VisibilityValues),
    };

    /// <summary>Reads a <see cref="LayerArtifact"/> from <see cref="ArtifactValues"/>.</summary>
    public static LayerArtifact Artifact(string value) => value.Trim() switch
    {
        "background" => Layout.LayerArtifact.Background,
        "pagination" => Layout.LayerArtifact.Pagination,
        "layout" => Layout.LayerArtifact.Layout,
        "none" => Layout.LayerArtifact.None,
        _ => throw Choice(value, ArtifactValues),
    };

    /// <summary>Reads a connector's <c>artifact</c> — like <see cref="Artifact"/>, minus <c>none</c>: a connector
    /// is never part of the reading order, so there is nothing for <c>none</c> to mean on one.</summary>
    public static LayerArtifact ConnectorArtifact(string value)
        => value.Trim() == "none"
            ? throw new FormatException("A connector is never part of the reading order: use background, pagination or layout.")
            : Artifact(value);

    /// <summary>Reads table rule lines from a space-separated list of tokens — <c>none</c>, <c>outer</c>,
    /// <c>head</c>, <c>rows</c>, <c>columns</c> and <c>all</c> — combined into a set.</summary>
    public static TableLines Lines(string value)
    {
        // The set starts empty, so an empty or all-space value reads as None.
        var lines = TableLines.None;
        // Tokens are combined with |=, so order and repetition do not matter, and none adds
        // nothing: "none rows" equals "rows". Tokens are matched case-sensitively, and a bad one
        // is named alone in the error, not the whole value.
        foreach (var token in value.Split([' '], StringSplitOptions.RemoveEmptyEntries))
            lines |= token switch
            {
                "none" => TableLines.None,
                "outer" => TableLines.Outer,
                "head" => TableLines.Head,
                "rows" => TableLines.Rows,
                "columns" => TableLines.Columns,
                "all" => TableLines.All,
                _ => throw Choice(token, LinesValues),
            };

        return lines;
    }

    /// <summary>Reads paragraph border edges from a space-separated list of tokens — <c>none</c>, <c>top</c>,
    /// <c>right</c>, <c>bottom</c>, <c>left</c>, <c>all</c> — combined into a set.</summary>
    public static Borders Borders(string value)
    {
        var edges = Layout.Borders.None;
        // Combination works as in Lines: every space-separated token is ORed in, none contributes
        // nothing, and an empty value yields Borders.None.
        foreach (var token in value.Split([' '], StringSplitOptions.RemoveEmptyEntries))
            edges |= token switch
            {
                "none" => Layout.Borders.None,
                "top" => Layout.Borders.Top,
                "right" => Layout.Borders.Right,
                "bottom" => Layout.Borders.Bottom,
                "left" => Layout.Borders.Left,
                "all" => Layout.Borders.All,
                _ => throw Choice(token, BorderValues),
            };

        return edges;
    }

    /// <summary>Reads a font weight: <c>normal</c>, <c>bold</c>, or a CSS numeric weight from 100 to 900.</summary>
    public static bool Weight(string value)
    {
        // The result is only bold or not bold; a numeric weight is reduced to that below.
        var text = value.Trim();
        switch (text)
        {
            case "normal": return false;
            case "bold": return true;
        }

        // NumberStyles.None admits digits only, so +700, 700.0 and 7e2 are refused; surrounding
        // whitespace was trimmed above. Any integer from 100 to 900 is accepted, not only the
        // hundreds listed in WeightValues. 600 is the first bold weight: 550 reads as normal and
        // 650 as bold.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number is >= 100 and <= 900)
            return number >= 600;

        // The error lists WeightValues, which shows only the hundreds.
        throw Choice(value, WeightValues);
    }

    /// <summary>Reads a font style: <c>normal</c> (upright) or <c>italic</c> / <c>oblique</c> (slanted).</summary>
    public static bool FontStyle(string value) => value.Trim() switch
    {
        "normal" => false,
        "italic" or "oblique" => true,
        _ => throw Choice(value, FontStyleValues),
    };

    /// <summary>Reads a <c>when</c> value: <c>all</c>, <c>first</c>, <c>not-first</c>, <c>odd</c>, <c>even</c>, <c>last</c> or <c>not-last</c>.</summary>
    public static Func<PageInfo, bool>? When(string value) => value.Trim() switch
    {
        "all" => null,
        "first" => p => p.IsFirst,
        "not-first" => p => !p.IsFirst,
        "odd" => p => p.IsOdd,
        "even" => p => p.IsEven,
        "last" => p => p.IsLast,
        "not-last" => p => !p.IsLast,
        _ => throw Choice(value, WhenValues),
    };

    /// <summary>Reads <c>numbering</c>: the counting set a page number uses.</summary>
    public static NumberStyle NumberStyle(string value) => value.Trim() switch
    {
        "decimal" => Layout.NumberStyle.Arabic,
        "lower-roman" => Layout.NumberStyle.LowerRoman,
        "upper-roman" => Layout.NumberStyle.UpperRoman,
        "lower-alpha" => Layout.NumberStyle.LowerLetter,
        "upper-alpha" => Layout.NumberStyle.UpperLetter,
        _ => throw Choice(value, NumberStyleValues),
    };

    /// <summary>Reads a caption <c>kind</c>, singular or plural: <c>figure</c>/<c>figures</c>,
    /// <c>table</c>/<c>tables</c>, <c>equation</c>/<c>equations</c>, <c>listing</c>/<c>listings</c>.</summary>
    public static CaptionKind CaptionKind(string value) => value.Trim() switch
    {
        "figure" or "figures" => Layout.CaptionKind.Figure,
        "tables" or "table" => Layout.CaptionKind.Table,
        "equation" or "equations" => Layout.CaptionKind.Equation,
        "listing" or "listings" => Layout.CaptionKind.Listing,
        _ => throw Choice(value, ListKindValues),
    };

    /// <summary>Reads a <c>&lt;toc&gt;</c>'s <c>scope</c> — <c>document</c> (one contents list for the whole document) or <c>chapter</c>
    /// (a contents list per chapter element).</summary>
    public static TocScope TocScope(string value) => value.Trim() switch
    {
        "document" => Layout.TocScope.Document,
        "chapter" => Layout.TocScope.Chapter,
        _ => throw Choice(value, TocScopeValues),
    };

    /// <summary>Reads a <see cref="BreakTo"/> — <c>next</c> (any page), <c>right</c> (turn to a right-hand page) or
    /// <c>left</c> (turn to a left-hand page).</summary>
    public static BreakTo BreakTo(string value) => value.Trim() switch
    {
        "next" => Layout.BreakTo.Next,
        "right" => Layout.BreakTo.Right,
        "left" => Layout.BreakTo.Left,
        _ => throw Choice(value, BreakToValues),
    };

    /// <summary>Reads a <c>&lt;toc&gt;</c>'s <c>leader</c>: <c>dots</c> draws a leader from the title's end to the page number; <c>none</c> omits it.</summary>
    public static bool Leader(string value) => value.Trim() switch
    {
        "dots" => true,
        "none" => false,
        _ => throw Choice(value, LeaderValues),
    };

    /// <summary>Reads <c>numbering-format</c>: the pattern an item's counter spelling is assembled from. Rejected at
    /// compile time, not deferred to a layout that may never reach the heading the template's value belongs to.</summary>
    public static string NumberingFormat(string value, int level)
    {
        // Parse is called only for its exception; what it returns is dropped, and the value goes
        // back untrimmed. An ArgumentException's Message ends with " (Parameter 'format')" when a
        // parameter name was given. The text is therefore cut at the first " (Parameter" so only
        // the reason is left, and the original exception stays attached as the inner one. The
        // catch also takes ArgumentNullException and ArgumentOutOfRangeException, since both
        // derive from ArgumentException.
        try { Layout.Engine.NumberFormat.Parse(value, level, "format"); return value; }
        catch (ArgumentException e) { throw new FormatException(e.Message.Split(" (Parameter", 2)[0], e); }
    }

    /// <summary>The closed vocabulary of a number style — decimal plus the four roman and alphabetic spellings CSS
    /// <c>list-style-type</c> names.</summary>
    public static string[] NumberStyleValues { get; } = ["decimal", "lower-roman", "upper-roman", "lower-alpha", "upper-alpha"];

    /// <summary>The closed vocabulary of a <c>&lt;caption&gt;</c>'s <c>kind</c> — the categories one may number
    /// independently.</summary>
    public static string[] CaptionKindValues { get; } = ["figure", "table", "equation", "listing"];

    /// <summary>Every spelling <see cref="CaptionKind(string)"/> accepts — the plural alongside the canonical singular.</summary>
    public static string[] ListKindValues { get; } = ["figures", "tables", "equations", "listings", "figure", "table", "equation", "listing"];

    /// <summary>The closed vocabulary of a <c>&lt;toc&gt;</c>'s <c>scope</c>.</summary>
    public static string[] TocScopeValues { get; } = ["document", "chapter"];

    /// <summary>The closed vocabulary of <c>break-to</c>: the same three page-turn values any CSS
    /// <c>page-break-before</c> author knows.</summary>
    public static string[] BreakToValues { get; } = ["next", "right", "left"];

    /// <summary>The closed vocabulary of a <c>&lt;section&gt;</c>'s <c>start</c> — every <see cref="BreakToValues"/> spelling plus
    /// <c>odd</c>/<c>even</c>, plain names for the same two page-turn targets <c>right</c>/<c>left</c> already use.</summary>
    public static string[] SectionStartValues { get; } = ["next", "right", "left", "odd", "even"];

    /// <summary>Reads a section's <c>start</c>: <c>odd</c> turns to a right-hand page, <c>even</c> to a left-hand one,
    /// and the rest are read as <see cref="BreakTo(string)"/>.</summary>
    public static BreakTo SectionStart(string value) => value.Trim() switch
    {
        "odd" => Layout.BreakTo.Right,
        "even" => Layout.BreakTo.Left,
        "next" or "right" or "left" => BreakTo(value),
        _ => throw Choice(value, SectionStartValues),
    };

    /// <summary>The closed vocabulary of a <c>&lt;toc&gt;</c>'s <c>leader</c>.</summary>
    public static string[] LeaderValues { get; } = ["dots", "none"];

    /// <summary>The closed vocabulary of a <c>&lt;numbered&gt;</c>'s <c>restart</c>.</summary>
    public static string[] RestartValues { get; } = ["none", "section"];

    /// <summary>The closed vocabulary of a declared part's <c>af-relationship</c> — the one spelling list behind both
    /// <see cref="Relationship"/>'s eight values and the compile error a misspelled value names.</summary>
    public static string[] RelationshipValues { get; } =
        ["unspecified", "source", "data", "alternative", "supplement", "encrypted-payload", "form-data", "schema"];

    /// <summary>Reads a <see cref="AFRelationship" /> from <see cref="RelationshipValues" />.</summary>
    public static AFRelationship Relationship(string value) => value.Trim() switch
    {
        "unspecified" => AFRelationship.Unspecified,
        "source" => AFRelationship.Source,
        "data" => AFRelationship.Data,
        "alternative" => AFRelationship.Alternative,
        "supplement" => AFRelationship.Supplement,
        "encrypted-payload" => AFRelationship.EncryptedPayload,
        "form-data" => AFRelationship.FormData,
        "schema" => AFRelationship.Schema,
        _ => throw Choice(value, RelationshipValues),
    };

    /// <summary>The horizontal alignment values.</summary>
    public static string[] AlignValues { get; } = ["left", "center", "right", "justify"];

    /// <summary>The vertical alignment values.</summary>
    public static string[] VerticalValues { get; } = ["top", "middle", "bottom"];

    /// <summary>The border edges, alone or combined.</summary>
    public static string[] BorderValues { get; } = ["none", "top", "right", "bottom", "left", "all"];

    /// <summary>The anchors a page may be measured from — by its centre, its four edges, and its four corners.</summary>
    public static string[] AnchorValues { get; } =
        ["top-left", "top-center", "top-right", "left-middle", "center", "right-middle", "bottom-left", "bottom-center", "bottom-right", "top", "left", "right", "bottom"];

    /// <summary>The words an anchor point may start with: every <see cref="AnchorValues"/> spelling, then
    /// <c>first-baseline</c> and <c>last-baseline</c>.</summary>
    public static string[] AnchorPointValues { get; } =
        [.. AnchorValues, "first-baseline", "last-baseline"];

    /// <summary>The closed vocabulary of <c>overflow=</c>.</summary>
    public static string[] OverflowValues { get; } = ["fail", "clip", "shrink-to-fit"];

    /// <summary>The closed vocabulary of <c>box-split</c>.</summary>
    public static string[] BoxSplitValues { get; } = ["none", "closed", "open"];

    /// <summary>The closed vocabulary of <c>border-style=</c>.</summary>
    public static string[] BorderStyleValues { get; } = ["solid", "dashed", "dotted", "double", "groove", "ridge", "inset", "outset"];

    /// <summary>The closed vocabulary of a numbered item's <c>marker</c>.</summary>
    public static string[] ListMarkerValues { get; } = ["disc", "dash", "decimal", "lower-alpha", "upper-alpha", "lower-roman", "upper-roman"];

    /// <summary>The closed vocabulary of a <c>&lt;path&gt;</c>'s <c>box=</c>.</summary>
    public static string[] BoxValues { get; } = ["border", "content"];

    /// <summary>The closed vocabulary of a <c>&lt;connect&gt;</c>'s <c>fragment=</c>.</summary>
    public static string[] FragmentValues { get; } = ["first", "last", "every"];

    /// <summary>The closed vocabulary of a <c>&lt;path&gt;</c> or <c>&lt;connect&gt;</c> <c>z=</c>.</summary>
    public static string[] ZOrderValues { get; } = ["front", "behind"];

    /// <summary>The closed vocabulary of a <c>&lt;connect&gt;</c>'s <c>routing=</c>.</summary>
    public static string[] RoutingValues { get; } = ["straight", "orthogonal", "curved"];

    /// <summary>The closed vocabulary of a <c>&lt;connect&gt;</c>'s <c>arrow=</c>.</summary>
    public static string[] ArrowValues { get; } = ["none", "end", "start", "both"];

    /// <summary>The closed vocabulary of a <c>&lt;connect&gt;</c>'s <c>dash=</c>.</summary>
    public static string[] DashValues { get; } = ["solid", "dashed", "dotted"];

    /// <summary>The closed vocabulary of a text's <c>direction</c> — explicit base direction, or
    /// <c>auto</c> to take it from the paragraph's first strong character.</summary>
    public static string[] DirectionValues { get; } = ["auto", "ltr", "rtl"];

    /// <summary>The closed vocabulary of <c>writing-mode</c>: the line progression.</summary>
    public static string[] WritingModeValues { get; } = ["horizontal-tb", "vertical-rl", "vertical-lr"];

    /// <summary>The closed vocabulary of <c>text-orientation</c> — how Latin runs are placed inside vertical
    /// lines.</summary>
    public static string[] TextOrientationValues { get; } = ["mixed", "upright", "sideways"];

    /// <summary>The closed vocabulary of a letter mark's <c>visibility=</c>: always (the default), print-only, or
    /// screen-only.</summary>
    public static string[] VisibilityValues { get; } = ["always", "print", "screen"];

    /// <summary>The closed vocabulary of a decorative element's (shape's, path's) <c>artifact=</c>.</summary>
    public static string[] ArtifactValues { get; } = ["background", "pagination", "layout", "none"];

    /// <summary>The closed vocabulary of a <c>&lt;connect&gt;</c>'s <c>artifact=</c> — a connector is never
    /// part of the reading order, so <c>none</c> is not on offer, while <c>background</c>/<c>pagination</c>/<c>layout</c>
    /// are the same spanned artifacts a shape or `&lt;path&gt;` takes.</summary>
    public static string[] ConnectorArtifactValues { get; } = ["background", "pagination", "layout"];

    /// <summary>The closed vocabulary of <c>lines=</c> — each token that may be combined into the result.</summary>
    public static string[] LinesValues { get; } = ["none", "outer", "head", "rows", "columns", "all"];

    /// <summary>The closed vocabulary of <c>weight=</c> — the named ones and the CSS numeric hundreds.</summary>
    public static string[] WeightValues { get; } = ["normal", "bold", "100", "200", "300", "400", "500", "600", "700", "800", "900"];

    /// <summary>The closed vocabulary of a face's <c>style=</c> — <c>normal</c> (upright), <c>italic</c> or
    /// <c>oblique</c>.</summary>
    public static string[] FontStyleValues { get; } = ["normal", "italic", "oblique"];

    /// <summary>The closed vocabulary of <c>select=</c> and <c>when=</c>.</summary>
    public static string[] WhenValues { get; } = ["all", "first", "not-first", "odd", "even", "last", "not-last"];

    /// <summary>The values <c>grammatical-gender</c> accepts.</summary>
    public static string[] GenderValues { get; } = ["female", "male"];

    /// <summary>Reads <c>grammatical-gender</c>: <c>female</c> or <c>male</c>; unknown and diverse genders are what
    /// the <c>otherwise</c> content is for.</summary>
    public static string Gender(string value) => value.Trim() switch
    {
        "female" => "female",
        "male" => "male",
        _ => throw new FormatException($"'{value}' is not allowed here; use female or male. Unknown and diverse genders get the <otherwise>."),
    };

    /// <summary>The Boolean spellings.</summary>
    public static string[] BooleanValues { get; } = ["true", "false"];

    /// <summary>Every built-in letter standard id.</summary>
    public static string[] LetterValues { get; } = [.. LetterStandards.All.Select(static s => s.Id)];

    /// <summary>Every window zone id, across every built-in standard, so a <c>&lt;letter&gt;</c>'s own
    /// <c>zone</c> error can list them all.</summary>
    public static string[] ZoneValues { get; } = [.. LetterStandards.ZoneKeys];

    /// <summary>The label-format ids <see cref="LabelFormat(string)"/> accepts — this library's Avery and Zweckform
    /// catalogue sheets, by <c>&quot;avery-l7160&quot;</c>-style id.</summary>
    public static string[] LabelFormatValues { get; } = [.. LabelFormatsById.Keys];

    /// <summary>The closed vocabulary of an inline <c>&lt;image&gt;</c>'s <c>align</c> — the standard
    /// <c>vertical-align</c> keywords an inline box under CSS 2.1 §10.8 inherits.</summary>
    public static string[] InlineAlignValues { get; } = ["baseline", "middle", "text-top", "text-bottom"];

    /// <summary>The closed vocabulary of an inline image's <c>fit</c> — the CSS <c>object-fit</c> that picks how
    /// the source is scaled inside its content box; never <c>tile</c>.</summary>
    public static string[] PictureFitValues { get; } = ["fill", "contain", "cover", "none"];

    /// <summary>Reads a <see cref="PictureFit"/> from <see cref="PictureFitValues"/>.</summary>
    public static PictureFit PictureFit(string value) => value.Trim() switch
    {
        "fill" => Templates.PictureFit.Fill,
        "contain" => Templates.PictureFit.Contain,
        "cover" => Templates.PictureFit.Cover,
        "none" => Templates.PictureFit.None,
        _ => throw Choice(value, PictureFitValues),
    };

    /// <summary>The closed vocabulary of <c>show</c> — which marks a letter's flags draw at all.</summary>
    public static string[] LetterMarksValues { get; } = ["all", "fold", "punch", "none"];

    /// <summary>The closed vocabulary of <c>marks</c> — the pages a letter's own marks are drawn on:
    /// the first, or every one.</summary>
    public static string[] MarksOnValues { get; } = ["first", "every"];

    /// <summary>The closed vocabulary of an <c>omr=</c> — the mark height, or <c>none</c>.</summary>
    public static string[] OmrValues { get; } = ["none", "sixth-inch", "eighth-inch"];

    /// <summary>The closed vocabulary of an <c>omr-sequence=</c> — the digit a page's own marks count in,
    /// in 0..4.</summary>
    public static string[] OmrSequenceValues { get; } = ["0", "1", "2", "3", "4"];

    /// <summary>The closed vocabulary of an <c>omr-parity=</c>.</summary>
    public static string[] OmrParityValues { get; } = ["none", "even", "odd"];

    /// <summary>The closed vocabulary of an <c>omr-edge=</c>.</summary>
    public static string[] OmrEdgeValues { get; } = ["left", "right"];

    /// <summary>The closed vocabulary of an <c>inserter-code=</c> — two shapes, and <c>none</c>.</summary>
    public static string[] InserterCodeValues { get; } = ["none", "square", "rectangular"];

    /// <summary>The closed vocabulary of a <c>&lt;header&gt;</c>/<c>&lt;footer&gt;</c>'s <c>select</c>.</summary>
    public static string[] HeaderPageValues { get; } = ["all", "first", "odd", "even", "last", "not-last"];

    /// <summary>The closed vocabulary of a <c>&lt;region&gt;</c>'s <c>select</c> — every page, or
    /// <see cref="PageInfo.IsOdd"/> or <see cref="PageInfo.IsEven"/> pages.</summary>
    public static string[] RegionPageValues { get; } = ["all", "odd", "even"];

    /// <summary>The error for a value that is not one of <paramref name="allowed"/>, which it lists.</summary>
    private static FormatException Choice(string value, string[] allowed)
        => new($"'{value}' is not allowed here; use one of {string.Join(", ", allowed)}.");

    private static FormatException PageSizeError(string value) => new($"'{value}' is not a page size; write A0–A6, B4, B5, Letter, Legal or Tabloid, optionally followed by landscape or portrait, or a width and a height such as 210mm 297mm.");

    /// <summary>The text between the brackets after a function name, or null if <paramref name="text"/> is not that function.</summary>
    private static string? Function(string text, string name)
        => text.StartsWith(name + "(", StringComparison.OrdinalIgnoreCase) && text.EndsWith(')') ? text[(name.Length + 1)..^1] : null;

    /// <summary>
    /// Reads one colour component as a number from 0 to max inclusive. value is the whole colour
    /// text, quoted in the error.
    /// </summary>
    private static double Component(string text, double max, string value)
    {
        // The part is trimmed because split pieces keep the space after each comma. The bound is
        // formatted with the invariant culture, so the message reads 255 or 1 whatever the current
        // culture is.
        if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || number < 0 || number > max)
            throw new FormatException($"'{value}' is not a colour: each component is a number from 0 to {max.ToString(CultureInfo.InvariantCulture)}.");

        return number;
    }
}
