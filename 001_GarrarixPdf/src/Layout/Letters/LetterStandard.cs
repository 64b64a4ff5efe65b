/*
 * Reads a letter layout from JSON written in millimetres and holds it as point values. Both
 * FromJson overloads deserialize into LetterStandardFile through the generated JSON context, and
 * FromJsonFileAsync reads the bytes and hands them to the byte overload. A JsonException becomes a
 * LetterStandardFormatException with a readable path and line. FromFile then runs small readers
 * that share one error list: each adds a path-prefixed message and returns null or skips the entry
 * instead of throwing, so one pass reports every problem. The instance is built only when that
 * list is empty, and is then checked again: the address-field zones against the address window,
 * and, through Check, the recipient zone against each envelope window.
 */
using System.Globalization;
using System.Text.Json;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Letters;

/// <summary>
/// The formatted sheet of a letter standard, DIN 5008 among them: paper and margins,
/// the first page, the zones of the paper, the line-up aids, and the envelopes in its
/// own layout.
///
/// A standard is data, so a new standard changes a JSON file, not this library and
/// not the composition code.
///
/// A standard file measures in millimetres, the unit of the paper it describes; the
/// standard itself holds points.
///
/// A standard is immutable once read and may be read from any thread.
/// </summary>
public sealed class LetterStandard : ILetterStandard
{
    /// <summary>
    /// Slack for floating-point sums. It is added to millimetre limits and to point limits alike,
    /// so a zone or mark that ends exactly on a sheet edge after conversion is not refused.
    /// </summary>
    private const double MmTolerance = 1e-06;

    /// <summary>The zone names a DIN 5008 letter refers to itself by.</summary>
    internal static readonly string[] StandardZoneNames =
    [
        "letterhead", "address-window", "remark-zone", "return-address-line",
        "recipient-zone", "information-block", "reference-line",
    ];

    /// <summary>
    /// Page looks a name up here, ignoring case. The names are distinct, so at most one entry
    /// matches and the order of the list does not matter.
    /// </summary>
    internal static readonly (string Name, PageSize Size)[] NamedPageSizes =
    [
        ("A0", PageSizes.A0), ("A1", PageSizes.A1), ("A2", PageSizes.A2), ("A3", PageSizes.A3),
        ("A4", PageSizes.A4), ("A5", PageSizes.A5), ("A6", PageSizes.A6),
        ("B4", PageSizes.B4), ("B5", PageSizes.B5),
        ("Letter", PageSizes.Letter), ("Legal", PageSizes.Legal), ("Tabloid", PageSizes.Tabloid),
    ];

    /// <summary>How a fold mark's <c>fold</c> is spelled in a file.</summary>
    internal static readonly string[] FoldNames = ["first-fold-mark", "half", "unfolded"];

    /// <summary>How an envelope's <c>opening</c> is spelled in a file.</summary>
    internal static readonly string[] OpeningNames = ["top", "right", "left"];

    /// <inheritdoc/>
    public required string Id { get; init; }

    /// <inheritdoc/>
    public required string Name { get; init; }

    /// <inheritdoc/>
    public required PageSize PageSize { get; init; }

    /// <summary>The printable area of the sheet.</summary>
    public required Margins PageMargins { get; init; }

    /// <summary>
    /// The top of the body on the first page, in points from the top edge of the sheet.
    /// </summary>
    public required double FirstPageBodyTop { get; init; }

    /// <inheritdoc/>
    public required LetterZone Letterhead { get; init; }

    /// <inheritdoc/>
    public required LetterZone AddressWindow { get; init; }

    /// <inheritdoc/>
    public LetterZone? ReturnAddressLine { get; init; }

    /// <inheritdoc/>
    public LetterZone? RemarkZone { get; init; }

    /// <inheritdoc/>
    public required LetterZone RecipientZone { get; init; }

    /// <inheritdoc/>
    public LetterZone? InformationBlock { get; init; }

    /// <inheritdoc/>
    public LetterZone? ReferenceLine { get; init; }

    /// <inheritdoc/>
    public IReadOnlyList<double> ReferenceLineColumns { get; init; } = [];

    /// <inheritdoc/>
    public IReadOnlyList<LetterMark> FoldMarks { get; init; } = [];

    /// <inheritdoc/>
    public LetterMark? PunchMark { get; init; }

    /// <inheritdoc/>
    public string? Country { get; init; }

    /// <inheritdoc/>
    public IReadOnlyList<Envelope> Envelopes { get; init; } = [];

    /// <inheritdoc/>
    public IReadOnlyList<LetterZone> MoreZones { get; init; } = [];

    /// <summary>
    /// Set on the first read of Zones. If BuildZones throws, nothing is stored, so each later read
    /// builds the list again and throws again.
    /// </summary>
    private IReadOnlyList<LetterZone>? _zones;

    /// <inheritdoc/>
    public IReadOnlyList<LetterZone> Zones => _zones ??= BuildZones();

    /// <inheritdoc/>
    public LetterZone? Zone(string name)
    {
        // Reading Zones here may throw InvalidOperationException from BuildZones.
        ArgumentNullException.ThrowIfNull(name);
        // The name is matched ignoring case, as ReadZones and BuildZones treat names. An unknown
        // name gives null.
        return Zones.FirstOrDefault(z => string.Equals(z.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc/>
    public override string ToString() => $"{Name} ({Id})";

    /// <summary>The zones of the paper, in the order the file lists them.</summary>
    private List<LetterZone> BuildZones()
    {
        // The order is fixed rather than taken from the file: letterhead, address window, remark
        // zone, return address line, recipient zone, information block, reference line, then
        // MoreZones in their own order. Optional zones that are null are left out.
        List<LetterZone> zones = [Letterhead, AddressWindow];
        AddIfSet(zones, RemarkZone);
        AddIfSet(zones, ReturnAddressLine);
        zones.Add(RecipientZone);
        AddIfSet(zones, InformationBlock);
        AddIfSet(zones, ReferenceLine);
        zones.AddRange(MoreZones);

        // Case is ignored, so "Stamp" and "stamp" count as one name.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LetterZone zone in zones)
        {
            // A standard read by FromFile cannot fail here, because ReadZones already refuses
            // names that are equal ignoring case. A standard built in code can fail, for example
            // with a MoreZones entry named "Letterhead".
            if (!seen.Add(zone.Name))
                throw new InvalidOperationException(
                    Name + " has two zones named '" + zone.Name + "'; zone names are unique within a standard,"
                    + " so give the zone in MoreZones a name of its own.");

            // Both sides are in points. Only the right edge is checked here; ReadZones also checks
            // the bottom, but only for zones read from a file.
            if (zone.Right > PageSize.Width + MmTolerance)
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                    $"The zone '{zone.Name}' of {Name} reaches past the right sheet edge ({zone.Right:0.##} pt of"
                    + $" {PageSize.Width:0.##} pt)."));
        }

        return zones;
    }

    /// <summary>
    /// Keeps BuildZones to one line for each optional zone.
    /// </summary>
    private static void AddIfSet(List<LetterZone> zones, LetterZone? zone)
    {
        if (zone is not null)
            zones.Add(zone);
    }

    // --- A file ------------------------------------------------------------

    /// <summary>
    /// Reads a letter standard from a JSON file. Every part of the file is checked and
    /// every problem reported, each with a path:
    /// <code>
    /// { "name": "…", "page": { "size": "A4" },
    ///   "margins": { "top": 20, "right": 15, "bottom": 15, "left": 25 },
    ///   "firstPageBodyTop": 106, "referenceLineColumns": [0, 3.5, 87, 122],
    ///   "zones": { "recipient-zone": { "left": 25, "top": 50.8, "width": 85, "height": 44.4 } } }
    /// </code>
    /// </summary>
    /// <exception cref="LetterStandardFormatException"><paramref name="path"/> is not a usable standard file.</exception>
    public static async Task<LetterStandard> FromJsonFileAsync(
        string path, CancellationToken cancellationToken = default)
    {
        // A null, empty or blank path is refused before any file access. I/O exceptions from the
        // read are not wrapped, so only bad content becomes a LetterStandardFormatException.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Goes through the byte overload, so a file saved with a UTF-8 byte order mark still
        // reads.
        return FromJson(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Reads a letter standard from a JSON text, checked in full.</summary>
    /// <exception cref="LetterStandardFormatException"><paramref name="json"/> is not a usable standard file.</exception>
    public static LetterStandard FromJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        LetterStandardFile file;
        try
        {
            // Deserialize gives null when the whole text is the JSON literal null; FromFile
            // reports that case, which is why null is let through here.
            file = JsonSerializer.Deserialize(json, LetterStandardJsonContext.Default.LetterStandardFile)!;
        }
        catch (JsonException e)
        {
            // Converts the serializer's message into one error with a readable path and a 1-based
            // line.
            throw Invalid(e);
        }

        return FromFile(file);
    }

    /// <summary>Reads a letter standard from UTF-8 JSON bytes; a byte order mark at the start is skipped.</summary>
    /// <exception cref="LetterStandardFormatException"><paramref name="utf8Json"/> is not a usable standard file.</exception>
    public static LetterStandard FromJson(ReadOnlySpan<byte> utf8Json)
    {
        LetterStandardFile file;
        try
        {
            // The byte order mark is three bytes in UTF-8, so a text that starts with it is read
            // from the fourth byte on.
            file = JsonSerializer.Deserialize(
                utf8Json.StartsWith("\uFEFF"u8) ? utf8Json[3..] : utf8Json,
                LetterStandardJsonContext.Default.LetterStandardFile)!;
        }
        catch (JsonException e)
        {
            throw Invalid(e);
        }

        return FromFile(file);
    }

    /// <summary>
    /// Checks that the recipient zone shows completely through the window of every
    /// envelope of <paramref name="standard"/>.
    /// </summary>
    internal static List<string> Check(ILetterStandard standard, double tolerance)
    {
        // Collects messages instead of throwing. FromFile appends them to its own list, and errors
        // in zones or envelopes are reported with their names.
        var errors = new List<string>();
        try
        {
            // Forces BuildZones, so that duplicate names or a zone past the right edge are
            // reported as a message here rather than thrown later.
            _ = standard.Zones;
        }
        catch (InvalidOperationException e)
        {
            errors.Add("zones: " + e.Message);
            // Returns with only that error; the envelope checks are not run.
            return errors;
        }

        // Each envelope is checked on its own. A failure in one window is reported and the loop
        // goes on to the next envelope.
        for (int i = 0; i < standard.Envelopes.Count; i++)
        {
            Envelope envelope = standard.Envelopes[i];
            string where = $"envelopes[{i}] ({envelope.Name})";
            LetterZone window;
            try
            {
                // WindowOn gives the window as a zone on the standard's sheet, so it can be
                // compared with the recipient zone.
                window = envelope.WindowOn(standard);
            }
            catch (InvalidOperationException e)
            {
                errors.Add(where + ": " + e.Message);
                continue;
            }

            LetterZone recipient = standard.RecipientZone;
            // The message gives both rectangles in millimetres, the unit the file is written in,
            // so the numbers can be compared with the file directly.
            if (!window.Contains(recipient, tolerance))
                errors.Add(string.Create(CultureInfo.InvariantCulture,
                    $"zones.recipient-zone: does not show completely through the window of envelope {envelope.Name};"
                    + $" the window shows {window.LeftMm:0.##} to {LetterZone.ToMm(window.Right):0.##} mm from the left"
                    + $" and {window.TopMm:0.##} to {LetterZone.ToMm(window.Bottom):0.##} mm from the top of the folded sheet,"
                    + $" the zone is {recipient.LeftMm:0.##} to {LetterZone.ToMm(recipient.Right):0.##} mm"
                    + $" and {recipient.TopMm:0.##} to {LetterZone.ToMm(recipient.Bottom):0.##} mm."));
        }

        return errors;
    }

    private static LetterStandard FromFile(LetterStandardFile? file)
    {
        // Reached when the JSON text is the literal null.
        if (file is null)
            throw new LetterStandardFormatException(["$: a letter standard file holds one JSON object, not null."]);

        var errors = new List<string>();
        string? id = ReadId(file.Id, errors);

        // The fallback names the standard when the file gives no source. Name "Form B" gives "Form
        // B data file"; with no name it falls back to the id, and with neither to "letter standard
        // data file".
        string? name = Required(file.Name, "name", errors);
        // Locations in the whole (zones, marks, envelopes) name this file.
        string fallbackSource = string.IsNullOrWhiteSpace(file.Source)
            ? (name ?? id ?? "letter standard") + " data file"
            : file.Source.Trim();

        // The page is read first because margins, zones, columns and marks are checked against it.
        // Without a page, zones are not read at all and the other edge checks are skipped; the
        // page error alone then stops the build.
        PageSize? page = Page(file.Page, errors);
        Margins? margins = MarginsOf(file.Margins, page, errors);
        double? bodyTop = Length(file.FirstPageBodyTop, "firstPageBodyTop", errors);
        // Units.Mm turns the millimetre value into points, so both sides are compared in points.
        if (bodyTop is double top && page is { } p && Units.Mm(top) > p.Height + MmTolerance)
            errors.Add(Inv($"firstPageBodyTop: {top:0.##} mm lies below the sheet ({LetterZone.ToMm(p.Height):0.##} mm high)."));

        Dictionary<string, LetterZone> zones = page is { } sheet
            ? ReadZones(file.Zones, sheet, fallbackSource, errors)
            : new Dictionary<string, LetterZone>();
        List<double> columns = Columns(file.ReferenceLineColumns, page, errors);
        List<LetterMark> folds = Folds(file.FoldMarks, page, fallbackSource, errors);
        LetterMark? punch = file.PunchMark is null
            ? null
            : Mark(file.PunchMark, LetterMarkKind.Punch, "punchMark", "punch", page, fallbackSource, errors);
        List<Envelope> envelopes = EnvelopesOf(file.Envelopes, fallbackSource, errors);
        string? country = file.Country?.Trim();
        // The code is trimmed first, so " DE " is kept as "DE". Lower case such as "de" and a
        // blank value that trims to "" are refused. An absent country stays null.
        if (country is not null && (country.Length != 2 || !char.IsAsciiLetterUpper(country[0]) || !char.IsAsciiLetterUpper(country[1])))
            errors.Add($"country: '{country}' is not a country code; use two capital letters (ISO 3166-1 alpha-2), such as DE.");

        // Each null among these values has already put its message into errors, so this exception
        // always carries at least one message.
        if (errors.Count > 0 || id is null || name is null || page is null || margins is null || bodyTop is null)
            throw new LetterStandardFormatException(errors);

        // The indexers below cannot miss. When errors is empty, ReadZones has found letterhead,
        // address-window and recipient-zone in correct lower case and with valid sizes, or it
        // would have added an error.
        var standard = new LetterStandard
        {
            Id = id,
            Name = name,
            PageSize = page.Value,
            PageMargins = margins.Value,
            FirstPageBodyTop = Units.Mm(bodyTop.Value),
            Letterhead = zones["letterhead"],
            AddressWindow = zones["address-window"],
            RemarkZone = zones.GetValueOrDefault("remark-zone"),
            ReturnAddressLine = zones.GetValueOrDefault("return-address-line"),
            RecipientZone = zones["recipient-zone"],
            InformationBlock = zones.GetValueOrDefault("information-block"),
            ReferenceLine = zones.GetValueOrDefault("reference-line"),
            MoreZones = [.. zones.Where(z => !StandardZoneNames.Contains(z.Key, StringComparer.Ordinal)).Select(z => z.Value)],
            ReferenceLineColumns = columns,
            FoldMarks = folds,
            PunchMark = punch,
            Envelopes = envelopes,
            Country = country,
        };
        // The parts of the address field lie inside the address window.
        foreach (LetterZone? zone in new LetterZone?[] { standard.RemarkZone, standard.ReturnAddressLine, standard.RecipientZone })
        {
            // A tolerance of 0.01 mm here, against 0.5 mm for the envelope windows below. The
            // address-field parts must fit the address window almost exactly, while the window
            // check allows for paper that shifts inside the envelope.
            if (zone is not null && !standard.AddressWindow.Contains(zone, Units.Mm(0.01)))
                errors.Add($"zones.{zone.Name}: lies outside the address-window; it is part of the address field.");
        }
        // Check also reads Zones, so duplicate names and zones past the right edge are reported
        // here as well.
        errors.AddRange(Check(standard, tolerance: Units.Mm(0.5)));
        if (errors.Count > 0)
            throw new LetterStandardFormatException(errors);

        // The standard is returned only after every check has passed; from here on its Zones list
        // is known to build without error.
        return standard;
    }

    // --- Reading -----------------------------------------------------------

    private static string? ReadId(string? value, List<string> errors)
    {
        // Required trims first, so " din-5008 " becomes "din-5008" before the characters are
        // checked.
        string? id = Required(value, "id", errors);
        // The id names the standard in letter="…" and zone="…": letters, digits,
        // '-', '_' and '.', starting with a letter or digit.
        if (id is not null && (!char.IsAsciiLetterOrDigit(id[0])
            || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not '.')))
        {
            errors.Add(
                $"id: '{id}' is not an identifier; use letters, digits, '-', '_' and '.', starting with a"
                + $" letter or digit, so that AXT can name it in letter=\"…\" and zone=\"{id}:…\".");
            // Returning null means the build stops, even though the id text was present.
            return null;
        }

        return id;
    }

    private static string? Required(string? value, string path, List<string> errors)
    {
        // A value that is only blanks counts as missing, just like an absent one.
        if (string.IsNullOrWhiteSpace(value))
        {
            errors.Add(path + ": is missing.");
            return null;
        }

        return value.Trim();
    }

    private static double? Length(double? value, string path, List<string> errors)
    {
        // Returns millimetres unchanged; each caller converts to points with Units.Mm when it
        // needs to.
        if (value is not { } millimetres)
        {
            errors.Add(path + ": is missing.");
            return null;
        }

        // Zero is allowed; negative, NaN and infinite values are not.
        if (!double.IsFinite(millimetres) || millimetres < 0)
        {
            errors.Add(Inv($"{path}: {millimetres} is not a length; use millimetres, zero or more."));
            return null;
        }

        return value;
    }

    private static PageSize? Page(LetterPageFile? file, List<string> errors)
    {
        if (file is null)
        {
            errors.Add("page: is missing; use { \"size\": \"A4\" } or { \"width\": …, \"height\": … } in millimetres.");
            return null;
        }

        // A named size and explicit dimensions exclude each other; giving both is an error even
        // when they agree.
        if (file.Size is { } size)
        {
            if (file.Width is not null || file.Height is not null)
            {
                errors.Add("page: give either a size or a width and height, not both.");
                return null;
            }

            PageSize? sized = null;
            foreach ((string name, PageSize value) in NamedPageSizes)
                if (string.Equals(name, size.Trim(), StringComparison.OrdinalIgnoreCase))
                    sized = value;
            if (sized is null)
                errors.Add($"page.size: '{size}' is not a page size; use A0 to A6, B4, B5, Letter, Legal or Tabloid,"
                    + " or a width and height.");
            return sized;
        }

        // Both dimensions are read before bailing out, so a file that lacks both gets two
        // messages.
        double? width = Length(file.Width, "page.width", errors);
        double? height = Length(file.Height, "page.height", errors);
        if (width is null || height is null)
            return null;
        try
        {
            // Whatever the PageSize constructor refuses with ArgumentOutOfRangeException is
            // reported under "page" with the first line of its message.
            return new PageSize(Units.Mm(width.Value), Units.Mm(height.Value));
        }
        catch (ArgumentOutOfRangeException e)
        {
            errors.Add("page: " + FirstLine(e.Message));
            return null;
        }
    }

    private static Margins? MarginsOf(LetterMarginsFile? file, PageSize? page, List<string> errors)
    {
        if (file is null)
        {
            errors.Add("margins: is missing; give top, right, bottom and left in millimetres.");
            return null;
        }

        double? top = Length(file.Top, "margins.top", errors);
        double? right = Length(file.Right, "margins.right", errors);
        double? bottom = Length(file.Bottom, "margins.bottom", errors);
        double? left = Length(file.Left, "margins.left", errors);
        if (top is null || right is null || bottom is null || left is null)
            return null;

        // Compared in points; skipped when the page failed. On A4, 210 mm wide, left 25 plus right
        // 15 is 40 mm and fine, but 110 plus 100 is 210 mm and is refused, because nothing would
        // be left for the body.
        if (page is { } sheet && (Units.Mm(left.Value + right.Value) >= sheet.Width || Units.Mm(top.Value + bottom.Value) >= sheet.Height))
        {
            errors.Add("margins: leave no room for the body on the sheet.");
            return null;
        }

        return new Margins(Units.Mm(top.Value), Units.Mm(right.Value), Units.Mm(bottom.Value), Units.Mm(left.Value));
    }

    private static Dictionary<string, LetterZone> ReadZones(
        Dictionary<string, LetterZoneFile>? file, PageSize page, string fallbackSource, List<string> errors)
    {
        // Keys are the trimmed names, compared exactly. After the checks below, only correctly
        // cased standard names and distinct custom names reach this dictionary.
        var zones = new Dictionary<string, LetterZone>(StringComparer.Ordinal);
        if (file is null)
        {
            errors.Add("zones: is missing; letterhead, address-window and recipient-zone are required.");
            return zones;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach ((string key, LetterZoneFile? value) in file)
        {
            // Trimmed, so that a padded key is the same zone as the unpadded one.
            string name = key.Trim();
            string where = "zones." + name;

            // A key made only of blanks trims to "" and is refused here.
            if (name.Length == 0 || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not '.'))
            {
                errors.Add($"zones.'{key}': is not a zone name; use letters, digits, '-', '_' and '.'.");
                continue;
            }

            // Equal names ignoring case are refused after the first, including " letterhead" next
            // to "letterhead", since both trim to the same name.
            if (!seen.Add(name))
            {
                errors.Add($"{where}: another zone has the same name (ignoring case); zone names are unique within a standard.");
                continue;
            }

            // "Letterhead" is refused with a hint rather than taken as a custom zone, so
            // FromFile's exact-case lookups and the MoreZones filter stay correct.
            if (StandardZoneNames.Contains(name, StringComparer.OrdinalIgnoreCase)
                && !StandardZoneNames.Contains(name, StringComparer.Ordinal))
            {
                errors.Add($"{where}: write the standard zone name in lower case, as '{name.ToLowerInvariant()}'.");
                continue;
            }

            if (value is null)
            {
                errors.Add($"{where}: is null; give left, top, width and height in millimetres.");
                continue;
            }

            // All four values are read, so every missing or bad one is reported before the zone is
            // skipped.
            double? left = Length(value.Left, where + ".left", errors);
            double? top = Length(value.Top, where + ".top", errors);
            double? width = Length(value.Width, where + ".width", errors);
            double? height = Length(value.Height, where + ".height", errors);
            if (left is null || top is null || width is null || height is null)
                continue;

            // Checked in millimetres. On A4, 210 mm wide, left 25 plus width 85 ends at 110 mm and
            // passes, while left 130 plus width 85 ends at 215 mm and is refused.
            double pageWidthMm = LetterZone.ToMm(page.Width);
            double pageHeightMm = LetterZone.ToMm(page.Height);
            if (left.Value + width.Value > pageWidthMm + MmTolerance)
            {
                errors.Add(Inv($"{where}: reaches past the right sheet edge ({left.Value + width.Value:0.##} mm of {pageWidthMm:0.##} mm)."));
                continue;
            }

            if (top.Value + height.Value > pageHeightMm + MmTolerance)
            {
                errors.Add(Inv($"{where}: reaches below the sheet ({top.Value + height.Value:0.##} mm of {pageHeightMm:0.##} mm)."));
                continue;
            }

            // A zone's own source wins; otherwise the standard-wide fallback applies.
            string source = string.IsNullOrWhiteSpace(value.Source) ? fallbackSource : value.Source.Trim();
            zones[name] = LetterZone.FromMillimetres(
                name, left.Value, top.Value, width.Value, height.Value, page, source);
        }

        // Checks the raw keys ignoring case, so a required zone that is present but refused above,
        // for example as "Letterhead", gets only its own error and not a second one saying it is
        // missing.
        foreach (string required in new[] { "letterhead", "address-window", "recipient-zone" })
        {
            if (!file.Keys.Any(k => string.Equals(k.Trim(), required, StringComparison.OrdinalIgnoreCase)))
                errors.Add("zones." + required + ": is missing; every letter standard has it.");
        }

        return zones;
    }

    /// <summary>
    /// No list means no columns, which is allowed.
    /// </summary>
    private static List<double> Columns(List<double>? file, PageSize? page, List<string> errors)
    {
        var columns = new List<double>();
        if (file is null)
            return columns;

        for (int i = 0; i < file.Count; i++)
        {
            string where = Inv($"referenceLineColumns[{i}]");
            // The values are plain doubles, so Length only checks them for being finite and zero
            // or more.
            if (Length(file[i], where, errors) is not double millimetres)
                continue;
            // An order error is reported only when the edge check passes. Each value is still
            // added, but any error stops FromFile anyway. [0, 3.5, 87, 122] passes; in [0, 87, 50]
            // index 2 is refused, and so is a repeated value, since the test is <=.
            if (page is { } sheet && Units.Mm(millimetres) > sheet.Width + MmTolerance)
                errors.Add(Inv($"{where}: {millimetres:0.##} mm lies past the right sheet edge."));
            else if (i > 0 && millimetres <= file[i - 1])
                errors.Add(Inv($"{where}: the columns go from left to right, so {millimetres:0.##} mm comes after {file[i - 1]:0.##} mm."));

            columns.Add(Units.Mm(millimetres));
        }

        return columns;
    }

    /// <summary>
    /// An absent list means no fold marks, which is allowed.
    /// </summary>
    private static List<LetterMark> Folds(
        List<LetterMarkFile>? file, PageSize? page, string fallbackSource, List<string> errors)
    {
        var folds = new List<LetterMark>();
        if (file is null)
            return folds;

        // Mark names must be distinct ignoring case.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < file.Count; i++)
        {
            string where = Inv($"foldMarks[{i}]");
            LetterMarkFile? value = file[i];
            if (value is null)
            {
                errors.Add($"{where}: is null; give top in millimetres.");
                continue;
            }

            // The default name counts by position in the file, null entries included: the second
            // entry with no name is "fold-2".
            LetterMark? mark = Mark(value, LetterMarkKind.Fold, where, Inv($"fold-{i + 1}"), page, fallbackSource, errors);
            if (mark is null)
                continue;
            // Order is checked against the last mark added, and the top must grow strictly. Tops
            // of 105 then 210 mm pass; 210 then 105 is refused.
            if (!names.Add(mark.Name))
                errors.Add($"{where}: another fold mark is named '{mark.Name}'.");
            else if (folds.Count > 0 && mark.Top <= folds[^1].Top)
                errors.Add(Inv($"{where} ({mark.Name}): fold marks go from the top down, so {mark.TopMm:0.##} mm comes after {folds[^1].TopMm:0.##} mm."));

            folds.Add(mark);
        }

        return folds;
    }

    /// <summary>
    /// Shared by fold marks and the punch mark; path and defaultName make messages read like
    /// "punchMark (punch).top".
    /// </summary>
    private static LetterMark? Mark(
        LetterMarkFile value, LetterMarkKind kind, string path, string defaultName,
        PageSize? page, string fallbackSource, List<string> errors)
    {
        // A blank name falls back to the default.
        string name = string.IsNullOrWhiteSpace(value.Name) ? defaultName : value.Name.Trim();
        string where = path + " (" + name + ")";
        if (Length(value.Top, where + ".top", errors) is not double millimetres)
            return null;
        // Skipped when the page failed. A top exactly at the bottom edge is allowed.
        if (page is { } sheet && Units.Mm(millimetres) > sheet.Height + MmTolerance)
        {
            errors.Add(Inv($"{where}: {millimetres:0.##} mm lies below the sheet ({LetterZone.ToMm(sheet.Height):0.##} mm high)."));
            return null;
        }

        string source = string.IsNullOrWhiteSpace(value.Source) ? fallbackSource : value.Source.Trim();
        return LetterMark.FromMillimetres(kind, name, millimetres, source);
    }

    /// <summary>
    /// An absent list means no envelopes, and then Check has nothing to compare.
    /// </summary>
    private static List<Envelope> EnvelopesOf(List<LetterEnvelopeFile>? file, string fallbackSource, List<string> errors)
    {
        var envelopes = new List<Envelope>();
        if (file is null)
            return envelopes;

        for (int i = 0; i < file.Count; i++)
        {
            string where = Inv($"envelopes[{i}]");
            LetterEnvelopeFile? value = file[i];
            if (value is null)
            {
                errors.Add($"{where}: is null; give a preset or name, width, height and window.");
                continue;
            }

            // A preset and a hand-described envelope exclude each other; any other field next to a
            // preset, even a source, is an error.
            if (value.Preset is { } preset)
            {
                if (value.Name is not null || value.Width is not null || value.Height is not null
                    || value.Window is not null || value.Fold is not null || value.Opening is not null || value.Source is not null)
                {
                    errors.Add($"{where} ({preset}): a preset takes no other values; describe an envelope of your own without 'preset'.");
                    continue;
                }

                // Fully qualified because inside this class the name Envelopes refers to the
                // Envelopes property, not the built-in list. The preset name is trimmed and
                // matched ignoring case.
                Envelope? base_ = Garrarix.Pdf.Layout.Letters.Envelopes.All.FirstOrDefault(e => string.Equals(e.Name, preset.Trim(), StringComparison.OrdinalIgnoreCase));
                if (base_ is null)
                {
                    errors.Add($"{where}: '{preset}' is not a built-in envelope; use one of {string.Join(", ", Garrarix.Pdf.Layout.Letters.Envelopes.All.Select(e => e.Name))}.");
                    continue;
                }

                // A preset names one of the built-in envelopes.
                envelopes.Add(base_);
                continue;
            }

            // Name, size, fold and opening are all read before the window, so their errors are
            // reported even when the window is missing.
            string? name = Required(value.Name, where + ".name", errors);
            string entry = name is null ? where : where + " (" + name + ")";
            double? width = Length(value.Width, entry + ".width", errors);
            double? height = Length(value.Height, entry + ".height", errors);
            // Fold and Opening give a default when the field is absent, and null only for an
            // unknown spelling.
            EnvelopeFold? fold = Fold(value.Fold, entry, errors);
            EnvelopeOpening? opening = Opening(value.Opening, entry, errors);

            LetterWindowFile? windowValue = value.Window;
            if (windowValue is null)
            {
                errors.Add($"{entry}.window: is missing; give left, bottom, width and height in millimetres from the bottom-left corner of the envelope front.");
                continue;
            }

            double? left = Length(windowValue.Left, entry + ".window.left", errors);
            double? bottom = Length(windowValue.Bottom, entry + ".window.bottom", errors);
            double? windowWidth = Length(windowValue.Width, entry + ".window.width", errors);
            double? windowHeight = Length(windowValue.Height, entry + ".window.height", errors);
            // Any null here already has its message; the envelope is then left out.
            if (name is null || width is null || height is null || fold is null || opening is null
                || left is null || bottom is null || windowWidth is null || windowHeight is null)
                continue;
            try
            {
                string source = string.IsNullOrWhiteSpace(value.Source) ? fallbackSource : value.Source.Trim();
                // The window is placed from the bottom-left corner of the envelope front and
                // converted to points. Whatever the Envelope constructor or PdfRectangle.FromSize
                // refuses with ArgumentException is reported with the first line of its message.
                envelopes.Add(new Envelope(
                    name, Units.Mm(width.Value), Units.Mm(height.Value),
                    PdfRectangle.FromSize(Units.Mm(left.Value), Units.Mm(bottom.Value), Units.Mm(windowWidth.Value), Units.Mm(windowHeight.Value)),
                    source)
                {
                    Fold = fold.Value,
                    Opening = opening.Value,
                });
            }
            catch (ArgumentException e)
            {
                errors.Add(entry + ": " + FirstLine(e.Message));
            }
        }

        return envelopes;
    }

    private static EnvelopeFold? Fold(string? value, string where, List<string> errors)
    {
        // Trimmed and matched ignoring case, so " Half " is Half. Only an absent value gives the
        // default; an empty string is refused.
        switch (value?.Trim().ToLowerInvariant())
        {
            case null:
            case "first-fold-mark":
                return EnvelopeFold.FirstFoldMark;
            case "half":
                return EnvelopeFold.Half;
            case "unfolded":
                return EnvelopeFold.Unfolded;
            default:
                errors.Add(where + ".fold: '" + value + "' is not a fold; use first-fold-mark, half or unfolded.");
                return null;
        }
    }

    private static EnvelopeOpening? Opening(string? value, string where, List<string> errors)
    {
        // Same rules as Fold: an absent value means top, and any other spelling is an error.
        switch (value?.Trim().ToLowerInvariant())
        {
            case null:
            case "top":
                return EnvelopeOpening.Top;
            case "right":
                return EnvelopeOpening.Right;
            case "left":
                return EnvelopeOpening.Left;
            default:
                errors.Add(where + ".opening: '" + value + "' is not an opening; use top, right or left.");
                return null;
        }
    }

    // --- What the reader reports -------------------------------------------
    //
    // JsonException carries the path and the line, and its message ends in
    // " Path: … | LineNumber: … | BytePositionInLine: …"; what is before those
    // details is the reason, and the path and line say where.

    private static LetterStandardFormatException Invalid(JsonException e)
    {
        // JsonPath turns "$.zones['recipient-zone'].left" into "zones.recipient-zone.left".
        string where = JsonPath(e.Path);
        string line = e.LineNumber is { } l ? Inv($" (line {l + 1})") : string.Empty;
        string reason = FirstLine(e.Message);
        // The test is > 0, so a message that begins with " Path:" is kept whole rather than cut to
        // nothing.
        int detail = reason.IndexOf(" Path:", StringComparison.Ordinal);
        if (detail > 0)
            reason = reason[..detail];

        // Known serializer messages are replaced with wording about this file's format; any other
        // message keeps its own first sentence.
        if (reason.Contains("could not be converted", StringComparison.Ordinal))
            reason = "has the wrong type: lengths are numbers in millimetres, names, sources and sizes are text,"
                + " zones, marks and envelopes are objects.";
        else if (reason.StartsWith("Duplicate propert", StringComparison.Ordinal))
            reason = "appears twice; every property and zone name appears once.";
        else if (reason.StartsWith("The JSON property '", StringComparison.Ordinal))
        {
            // 19 is the length of "The JSON property '", so the text up to the next quote is the
            // property name, as "colour" in "The JSON property 'colour' …".
            int close = reason.IndexOf('\'', 19);
            if (close > 19)
                reason = "has an unknown property '" + reason[19..close] + "'.";
        }

        return new LetterStandardFormatException([where + line + ": " + reason], e);
    }

    /// <summary>
    /// The JSON path as the people writing the file think of it:
    /// <c>page.height</c> for <c>$.page.height</c>.
    /// </summary>
    private static string JsonPath(string? path) => string.IsNullOrEmpty(path) || path == "$"
        ? "$"
        : (path.StartsWith("$.", StringComparison.Ordinal) ? path[2..] : path.TrimStart('$'))
            .Replace("['", ".", StringComparison.Ordinal).Replace("']", string.Empty, StringComparison.Ordinal)
            .TrimStart('.');

    /// <summary>
    /// Serializer and constructor messages can run over several lines; only the first is kept, so
    /// each error stays one line.
    /// </summary>
    private static string FirstLine(string message)
    {
        int newline = message.IndexOfAny(['\r', '\n']);
        return newline < 0 ? message : message[..newline];
    }

    /// <summary>
    /// Formats numbers with the invariant culture, so 3.5 mm prints as "3.5" and not "3,5" whatever
    /// the current culture is.
    /// </summary>
    private static string Inv(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
