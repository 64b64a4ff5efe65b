using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout.Engine;
using EngineFonts = Garrarix.Pdf.Layout.Engine.FontFamilies;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// A chart's look: the colours every mark is drawn in, the fonts, the sizes and the way numbers read.
/// </summary>
/// <remarks>
/// <para>
/// A theme is an immutable record, so a new one is easiest to make with <c>with</c> from one of the built-ins:
/// </para>
/// <code>
/// var dark = ChartTheme.Dark with { Name = "ink", FontFamily = "Times" };
/// </code>
/// <para>
/// The theme a chart is written with is its own, else <see cref="Current"/>, else <see cref="Default"/>; see <see cref="Resolve"/>.
/// </para>
/// </remarks>
/// <seealso cref="ChartSeries.Color"/>
public sealed partial record ChartTheme
{
    /// <summary>The longest theme file <see cref="FromJsonFileAsync"/> and <see cref="FromYamlFileAsync"/> read, in bytes.</summary>
    public const int MaxJsonFileLength = 1_048_576;

    /// <summary>The most colours and gaps a theme file may hold in one list.</summary>
    public const int MaxJsonListLength = 256;

    /// <summary>The most numbers a theme file may hold in a dash pattern.</summary>
    public const int MaxJsonDashLength = 16;

    /// <summary>
    /// The ambient theme set by Use. Current reads it last, after the section and the document
    /// scope.
    /// </summary>
    private static readonly AsyncLocal<ChartTheme?> Ambient = new();
    private static readonly AsyncLocal<ChartTheme?> Section = new();

    /// <summary>The font families the error for an empty <c>fontFamily</c> names as examples.</summary>
    private static readonly string[] FontFamilies = ["Helvetica", "sans-serif", "Times", "Times-Roman", "serif", "Courier", "monospace"];

    /// <summary>The package's own theme, with dark axes and text on white.</summary>
    public static ChartTheme Light { get; } = new() { Name = "light" };

    /// <summary>The default theme, which is <see cref="Light"/>.</summary>
    public static ChartTheme Default => Light;

    /// <summary>Light colours drawn on and around near-black.</summary>
    public static ChartTheme Dark { get; } = new()
    {
        Name = "dark",
        Palette = Hex("#60A5FA", "#34D399", "#FBBF24", "#F87171", "#A78BFA", "#22D3EE", "#F472B6", "#9CA3AF"),
        Background = DeviceRgb.FromHex("#111827"),
        TextColor = DeviceRgb.FromHex("#E5E7EB"),
        AxisColor = DeviceRgb.FromHex("#9CA3AF"),
        GridColor = DeviceRgb.FromHex("#374151"),
        HeatmapLow = DeviceRgb.FromHex("#1F2937"),
        HeatmapHigh = DeviceRgb.FromHex("#60A5FA"),
    };

    /// <summary>A theme for ink on paper: Times, muted colours, and series told apart by marker and dash pattern as well.</summary>
    public static ChartTheme Print { get; } = new()
    {
        Name = "print",
        Palette = Hex("#1F4E79", "#9C2A00", "#3A6B35", "#7A5C00", "#5B3A7A", "#1A6F73", "#8C1D4D", "#333333"),
        FontFamily = "Times",
        TextColor = DeviceGray.Black,
        AxisColor = DeviceGray.Of(0.2),
        GridColor = DeviceGray.Of(0.8),
        Markers = VariedMarkers,
        DashPatterns = VariedDashes,
    };

    /// <summary>Shades of gray only, varied by marker and dash pattern, so a series stays apart when a printer drops the colour.</summary>
    public static ChartTheme Grayscale { get; } = new()
    {
        Name = "grayscale",
        Palette =
        [
            DeviceGray.Of(0.15), DeviceGray.Of(0.45), DeviceGray.Of(0.65),
            DeviceGray.Of(0.80), DeviceGray.Of(0.30), DeviceGray.Of(0.55),
        ],
        Markers = VariedMarkers,
        DashPatterns = VariedDashes,
        HeatmapLow = DeviceGray.Of(0.95),
        HeatmapHigh = DeviceGray.Of(0.15),
        PositiveColor = DeviceGray.Of(0.35),
        NegativeColor = DeviceGray.Of(0.70),
    };

    /// <summary>Pure black and white, with heavy lines and a larger type, for a reader who needs the contrast.</summary>
    public static ChartTheme HighContrast { get; } = new()
    {
        Name = "high-contrast",
        Palette = Hex("#000000", "#0050B5", "#C00000", "#007A33", "#7A00B5", "#B55A00"),
        Background = DeviceGray.White,
        TextColor = DeviceGray.Black,
        AxisColor = DeviceGray.Black,
        GridColor = DeviceGray.Of(0.6),
        FontSize = 9,
        TitleSize = 11,
        LineWidth = 2.25,
        AxisWidth = 1,
        MarkerRadius = 2.5,
        Markers = VariedMarkers,
        DashPatterns = VariedDashes,
        HeatmapLow = DeviceGray.White,
        HeatmapHigh = DeviceRgb.FromHex("#0050B5"),
    };

    /// <summary>The Okabe-Ito palette, which keeps its colours apart under every common kind of colour blindness.</summary>
    /// <remarks>
    /// Colour is not the whole of the distinction: the markers differ too, and the heatmap runs along a blue ramp with lightness,
    /// from a pale cell to a deep one, rather than along red against green, which is the pair a colour-blind reader cannot tell apart.
    /// </remarks>
    public static ChartTheme ColorBlindSafe { get; } = new()
    {
        Name = "color-blind-safe",
        Palette = Hex("#0072B2", "#E69F00", "#009E73", "#D55E00", "#56B4E9", "#CC79A7", "#F0E442", "#000000"),
        Markers = VariedMarkers,
        PositiveColor = DeviceRgb.FromHex("#0072B2"),
        NegativeColor = DeviceRgb.FromHex("#D55E00"),
        HeatmapLow = DeviceRgb.FromHex("#F7F7F7"),
        HeatmapHigh = DeviceRgb.FromHex("#0072B2"),
    };

    /// <summary>The built-in themes, by name, without case, for code that picks one from a setting or a file.</summary>
    public static IReadOnlyDictionary<string, ChartTheme> BuiltIn { get; } =
        new Dictionary<string, ChartTheme>(StringComparer.OrdinalIgnoreCase)
        {
            ["light"] = Light,
            ["dark"] = Dark,
            ["print"] = Print,
            ["grayscale"] = Grayscale,
            ["high-contrast"] = HighContrast,
            ["color-blind-safe"] = ColorBlindSafe,
        };

    /// <summary>The theme in force: the one set for the section being built, else the one the document's current scope carries,
    /// else the one <see cref="Use"/> holds, or <see langword="null"/> where none is set.</summary>
    public static ChartTheme? Current => Section.Value ?? DocumentExtensions.Current?.Get<ChartTheme>() ?? Ambient.Value;

    /// <summary>The theme's name, as <see cref="BuiltIn"/> lists the built-in ones.</summary>
    public string? Name { get; init; }

    /// <summary>The colours series are drawn in, one after another.</summary>
    public IReadOnlyList<PdfColor> Palette { get; init; } = Hex("#2563EB", "#059669", "#D97706", "#DC2626", "#7C3AED", "#0891B2", "#DB2777", "#4B5563");

    /// <summary>Styles for single series, by name or by index.</summary>
    public IReadOnlyList<ChartSeriesStyle> SeriesStyles { get; init; } = [];

    /// <summary>The marker shapes series are drawn with, one after another.</summary>
    public IReadOnlyList<MarkerShape> Markers { get; init; } = [MarkerShape.Circle];

    /// <summary>The dash patterns series lines are drawn with, one after another; an empty pattern is a solid line.</summary>
    public IReadOnlyList<IReadOnlyList<double>> DashPatterns { get; init; } = [[]];

    /// <summary>The fill behind the whole chart, or <see langword="null"/> for none.</summary>
    public PdfColor? Background { get; init; }

    /// <summary>The fill behind the plot area, or <see langword="null"/> for none.</summary>
    public PdfColor? PlotBackground { get; init; }

    public PdfColor TextColor { get; init; } = DeviceGray.Of(0.2);

    public PdfColor AxisColor { get; init; } = DeviceGray.Of(0.45);

    public PdfColor GridColor { get; init; } = DeviceGray.Of(0.88);

    public IReadOnlyList<double> GridDash { get; init; } = [];

    /// <summary>A font family name or a comma separated list of them; <see langword="null"/> or empty is Helvetica.</summary>
    public string? FontFamily { get; init; }

    public double FontSize { get; init; } = 8;

    public double TitleSize { get; init; } = 10;

    public double? AxisTitleSize { get; init; }

    public double? LegendSize { get; init; }

    public double? DataLabelSize { get; init; }

    public double LineWidth { get; init; } = 1.5;

    public double AxisWidth { get; init; } = 0.5;

    public double GridWidth { get; init; } = 0.5;

    public double MarkerRadius { get; init; } = 1.75;

    public double BarGap { get; init; } = 0.25;

    public double BarCornerRadius { get; init; }

    public double AreaOpacity { get; init; } = 0.25;

    public double Spacing { get; init; } = 4;

    public string NumberFormat { get; init; } = "G";

    public string DateFormat { get; init; } = "yyyy-MM-dd";

    private readonly string? _legendMoreFormat;

    /// <summary>The line drawn in place of the legend entries left out, with <c>{0}</c> for their number, such as <c>"+{0} more"</c>.</summary>
    /// <exception cref="FormatException">The value is not a valid format string.</exception>
    public string? LegendMoreFormat
    {
        get => _legendMoreFormat;
        init
        {
            if (value is not null)
            {
                try
                {
                    // Formatting a sample count proves the string parses. "+{0} more" gives "+3
                    // more", while "{1}" throws because only one argument is passed.
                    _ = string.Format(CultureInfo.InvariantCulture, value, 3);
                }
                catch (FormatException e)
                {
                    // The message names the property and shows the expected form, and the original
                    // exception stays as the inner one.
                    throw new FormatException("LegendMoreFormat '" + value + "' is not a format string with {0} for the number of entries left out, such as '+{0} more'.", e);
                }
            }

            _legendMoreFormat = value;
        }
    }

    public PdfColor HeatmapLow { get; init; } = DeviceRgb.FromHex("#EFF6FF");

    public PdfColor HeatmapHigh { get; init; } = DeviceRgb.FromHex("#1D4ED8");

    public PdfColor PositiveColor { get; init; } = DeviceRgb.FromHex("#059669");

    public PdfColor NegativeColor { get; init; } = DeviceRgb.FromHex("#DC2626");

    /// <summary>
    /// The expression body builds a new list on each access, so each theme that uses it holds its
    /// own instance.
    /// </summary>
    private static IReadOnlyList<MarkerShape> VariedMarkers =>
        [MarkerShape.Circle, MarkerShape.Square, MarkerShape.Triangle, MarkerShape.Diamond, MarkerShape.Cross, MarkerShape.TriangleDown, MarkerShape.Plus];

    private static IReadOnlyList<IReadOnlyList<double>> VariedDashes => [[], [5, 2], [1.5, 1.5], [6, 2, 1.5, 2], [3, 3]];

    /// <summary>Holds <paramref name="theme"/> as the ambient theme until what is returned is disposed.</summary>
    public static IDisposable Use(ChartTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);

        // The scope captures the value in force before this theme replaces it. AsyncLocal keeps a
        // change made in a called async method from flowing back to its caller.
        var scope = new Scope(Ambient, Ambient.Value);
        Ambient.Value = theme;
        return scope;
    }

    /// <summary>The theme a chart is written with: the one it was given, else <see cref="Current"/>, else <see cref="Default"/>.</summary>
    public static ChartTheme Resolve(ChartTheme? own) => own ?? Current ?? Default;

    /// <summary>Holds <paramref name="theme"/> as the section's theme until what is returned is disposed.</summary>
    internal static IDisposable UseInSection(ChartTheme theme)
    {
        // This sets the Section slot, which Current reads before the document scope and the
        // ambient theme.
        var scope = new Scope(Section, Section.Value);
        Section.Value = theme;
        return scope;
    }

    /// <summary>The colour a series is drawn in: its own, else the one its <see cref="SeriesStyles"/> entry names, else the series at
    /// <paramref name="index"/> in <see cref="Palette"/>.</summary>
    public PdfColor SeriesColor(ChartSeries series, int index) => StyleOf(series, index).Color;

    /// <summary>Everything that decides how a series is drawn, after a theme and the series' own settings have been weighed one against the other.</summary>
    public SeriesStyle StyleOf(ChartSeries series, int index)
    {
        ArgumentNullException.ThrowIfNull(series);

        // The override is looked up once for all four settings. The series' own value wins, then
        // the override, then the theme's cycle.
        var overrideStyle = Override(series.Name, index);
        return new SeriesStyle(
            series.Color ?? overrideStyle?.Color ?? ColorAt(index),
            series.Marker ?? overrideStyle?.Marker ?? MarkerAt(index),
            series.Dash ?? overrideStyle?.Dash ?? DashAt(index),
            series.LineWidth ?? overrideStyle?.LineWidth ?? LineWidth);
    }

    /// <summary>Cycles through <see cref="Palette"/>; black when it is empty.</summary>
    public PdfColor ColorAt(int index) =>
        Palette.Count == 0 ? DeviceGray.Black : Palette[Wrap(index, Palette.Count)];

    /// <summary>Cycles through <see cref="Markers"/>.</summary>
    public MarkerShape MarkerAt(int index) =>
        Markers.Count == 0 ? MarkerShape.Circle : Markers[Wrap(index, Markers.Count)];

    /// <summary>Cycles through <see cref="DashPatterns"/>.</summary>
    public IReadOnlyList<double> DashAt(int index) =>
        DashPatterns.Count == 0 ? [] : DashPatterns[Wrap(index, DashPatterns.Count)];

    /// <summary>The theme's regular face.</summary>
    public PdfStandardFont Font() => Face(bold: false);

    /// <summary>The theme's bold face.</summary>
    public PdfStandardFont BoldFont() => Face(bold: true);

    /// <summary><see cref="AxisTitleSize"/> where a theme gives one, else <see cref="FontSize"/>.</summary>
    internal double AxisTitleFontSize => AxisTitleSize ?? FontSize;

    /// <summary><see cref="LegendSize"/> where a theme gives one, else <see cref="FontSize"/>.</summary>
    internal double LegendFontSize => LegendSize ?? FontSize;

    /// <summary><see cref="DataLabelSize"/> where a theme gives one, else <see cref="FontSize"/> less 1pt (but not below 4).</summary>
    internal double DataLabelFontSize => DataLabelSize ?? Math.Max(4, FontSize - 1);

    /// <summary>The entry of <see cref="SeriesStyles"/> that names a series of this <paramref name="name"/>, else one that says <paramref name="index"/>, else <see langword="null"/>.</summary>
    /// <remarks>
    /// An entry with a name matches by name only, and one without a name by index only; a match by name wins over one by index.
    /// </remarks>
    internal ChartSeriesStyle? Override(string? name, int index)
    {
        // The first entry by index is kept. A name match ends the search at once, even when an
        // index entry came earlier.
        ChartSeriesStyle? byIndex = null;

        foreach (var entry in SeriesStyles)
        {
            // A series without a name never matches by name, since an entry is only compared when
            // it has a name of its own.
            if (entry.Name is not null && string.Equals(entry.Name, name, StringComparison.Ordinal))
            {
                return entry;
            }

            if (entry.Name is null && entry.Index == index)
            {
                byIndex ??= entry;
            }
        }

        return byIndex;
    }

    /// <summary>
    /// The double modulo keeps the result in range for negative indexes too: Wrap(10, 8) is 2 and
    /// Wrap(-1, 8) is 7.
    /// </summary>
    private static int Wrap(int index, int count) => ((index % count) + count) % count;

    private static PdfColor[] Hex(params string[] colors) => [.. colors.Select(DeviceRgb.FromHex)];

    /// <summary>The standard face for the first family in <see cref="FontFamily"/>, bold or regular; Helvetica when none is given.</summary>
    private PdfStandardFont Face(bool bold)
    {
        var family = FontFamily;
        return EngineFonts.Face(
            family is { Length: > 0 } ? EngineFonts.ParseList(family).Item1 : default,
            bold,
            false);
    }

    /// <summary>The faces a document hands its charts, where it does.</summary>
    internal ChartTextFaces? TextFaces { get; init; }

    /// <summary>The face this theme writes its text in, bold or regular: the one a document hands its charts, or one of its own.</summary>
    internal ChartFace TextFace(bool bold = false) => TextFaces?.Get(bold) ?? new StandardChartFace(Face(bold));

    /// <summary>
    /// Parses a theme from a JSON document.
    /// </summary>
    /// <remarks>
    /// <para>Only the keys that are given change anything. Every other one is taken from <paramref name="baseTheme"/>, or from
    /// <see cref="Light"/> when it is not given; a <c>base</c> key names a built-in theme to start from instead:
    /// </para>
    /// <code>{ "base": "dark", "fontSize": 9, "series": [{ "name": "Sales", "color": "#B45309" }] }</code>
    /// <para>
    /// Colours are hex strings such as <c>#0A6E5C</c>. Sizes, widths and gaps are in points. Markers are named as in
    /// <see cref="MarkerShape"/> (<c>triangle-down</c> is <see cref="MarkerShape.TriangleDown"/>); dashes are the alternating on and off
    /// lengths of a line, and an empty <c>[]</c> is a solid line.
    /// </para>
    /// <para><c>palette</c>, <c>series</c>, <c>markers</c> and <c>dashPatterns</c> replace the base's lists as a whole.
    /// <c>background</c> and <c>plotBackground</c> accept <c>"none"</c> or <c>null</c> to turn the fill off.
    /// <c>fontFamily</c> is a family name or a comma separated list of them. <c>numberFormat</c>, <c>dateFormat</c> and
    /// <c>legendMoreFormat</c> are .NET format strings, checked when the document is read.
    /// <c>legendMoreFormat</c> is the line drawn instead of the legend entries left out: <c>"+{0} more"</c>, where <c>{0}</c> is their number.
    /// </para>
    /// <para>Comments and trailing commas are allowed. A list of more than <see cref="MaxJsonListLength"/> entries, a dash pattern
    /// of more than <see cref="MaxJsonDashLength"/> numbers, or a key or value this version does not know is rejected.</para>
    /// </remarks>
    public static ChartTheme FromJson(string json, ChartTheme? baseTheme = null)
    {
        ArgumentNullException.ThrowIfNull(json);

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException e)
        {
            // A JSON syntax error becomes a FormatException, so a caller catches one exception
            // type for bad syntax and for bad values alike.
            throw new FormatException("The chart theme is not valid JSON: " + e.Message, e);
        }

        // JsonDocument rents pooled memory, which the using returns on every path, including a
        // FormatException from Apply.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("A chart theme file holds one JSON object.");
            }

            var theme = baseTheme ?? Light;

            // The base is applied before any other key, wherever it stands in the object, so keys
            // written before it are not lost. It replaces the baseTheme argument as well as Light.
            if (root.TryGetProperty("base", out var baseName))
            {
                var key = Text(baseName, "base");
                if (!BuiltIn.TryGetValue(key, out var builtIn))
                {
                    throw new FormatException($"Unknown base theme '{key}'; use one of {string.Join(", ", BuiltIn.Keys)}.");
                }

                theme = builtIn;
            }

            // Each key is applied to the theme the previous key produced; Apply passes "base"
            // through untouched, since it was handled above.
            foreach (var property in root.EnumerateObject())
            {
                theme = Apply(theme, property.Name, property.Value);
            }

            return theme;
        }
    }

    /// <summary>Reads a theme as <see cref="FromJson(string, ChartTheme)"/> from a UTF-8 JSON file.</summary>
    /// <exception cref="ArgumentException"><paramref name="path"/> is <see langword="null"/> or empty.</exception>
    /// <exception cref="FileNotFoundException">The file does not exist.</exception>
    /// <exception cref="FormatException">The file is larger than <see cref="MaxJsonFileLength"/> bytes or is not a valid theme.</exception>
    public static async Task<ChartTheme> FromJsonFileAsync(string path, ChartTheme? baseTheme = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        return FromJson(await ReadThemeFileAsync(path, cancellationToken).ConfigureAwait(false), baseTheme);
    }

    /// <summary>Reads up to <see cref="MaxJsonFileLength"/> bytes of the file at <paramref name="path"/> as text that may carry one UTF-8 BOM, for <see cref="FromJsonFileAsync"/> and <see cref="FromYamlFileAsync"/>.</summary>
    private static async Task<string> ReadThemeFileAsync(string path, CancellationToken cancellationToken)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        await using var streamDisposal = stream.ConfigureAwait(false);
        // A seekable file that is too large is refused before any of it is read. A non-seekable
        // stream is only caught by the running count in the loop.
        if (stream.CanSeek && stream.Length > MaxJsonFileLength)
        {
            throw new FormatException($"The chart theme file is larger than {MaxJsonFileLength} bytes.");
        }

        // The buffer starts one byte past the length the file reported, clamped to 4096 through
        // MaxJsonFileLength + 1. A file that grew after the check can then still push read past
        // the limit and be refused, rather than be cut off silently. A 10-byte file gets 4096
        // bytes; a 600,000-byte file gets 600,001.
        var buffer = new byte[Math.Clamp(stream.CanSeek ? stream.Length + 1 : 4096, 4096, MaxJsonFileLength + 1)];
        var read = 0;
        int received;
        while ((received = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false)) > 0)
        {
            read += received;
            if (read > MaxJsonFileLength)
            {
                throw new FormatException($"The chart theme file is larger than {MaxJsonFileLength} bytes.");
            }

            // A full buffer must grow before the next read. Otherwise AsMemory(read) is empty,
            // ReadAsync returns 0, and the loop would end with the rest of the file unread. Growth
            // doubles from 4096 (8192, 16384, …) up to 1,048,577, where the next byte read trips
            // the limit check above.
            if (read == buffer.Length)
            {
                Array.Resize(ref buffer, (int)Math.Min(buffer.Length * 2L, MaxJsonFileLength + 1));
            }
        }

        // Encoding.UTF8.GetString keeps a BOM as U+FEFF at the start of the text. Leaving off its
        // three bytes here means both readers see the first real character first.
        var offset = read >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF ? 3 : 0;

        return Encoding.UTF8.GetString(buffer, offset, read - offset);
    }

    /// <summary>
    /// An unknown key throws, so a misspelt key is an error rather than silently ignored. The
    /// format keys are proved by formatting a sample: a number, a date, or the count 3. DateOnly
    /// refuses time-of-day specifiers, so a dateFormat such as "HH:mm" is rejected.
    /// </summary>
    private static ChartTheme Apply(ChartTheme theme, string key, JsonElement value) => key switch
    {
        "base" => theme,
        "name" => theme with { Name = Text(value, key) },
        "palette" => theme with { Palette = [.. Items(value, key).Select(v => Color(v, key))] },
        "series" => theme with { SeriesStyles = [.. Items(value, key).Select(SeriesStyleOf)] },
        "markers" => theme with { Markers = [.. Items(value, key).Select(v => Marker(v, key))] },
        "dashPatterns" => theme with { DashPatterns = [.. Items(value, key).Select(v => Dash(v, key))] },
        "background" => theme with { Background = OptionalColor(value, key) },
        "plotBackground" => theme with { PlotBackground = OptionalColor(value, key) },
        "textColor" => theme with { TextColor = Color(value, key) },
        "axisColor" => theme with { AxisColor = Color(value, key) },
        "gridColor" => theme with { GridColor = Color(value, key) },
        "gridDash" => theme with { GridDash = Dash(value, key) },
        "fontFamily" => theme with { FontFamily = Family(value, key) },
        "fontSize" => theme with { FontSize = Positive(value, key) },
        "titleSize" => theme with { TitleSize = Positive(value, key) },
        "axisTitleSize" => theme with { AxisTitleSize = Positive(value, key) },
        "legendSize" => theme with { LegendSize = Positive(value, key) },
        "dataLabelSize" => theme with { DataLabelSize = Positive(value, key) },
        "lineWidth" => theme with { LineWidth = NonNegative(value, key) },
        "axisWidth" => theme with { AxisWidth = NonNegative(value, key) },
        "gridWidth" => theme with { GridWidth = NonNegative(value, key) },
        "markerRadius" => theme with { MarkerRadius = NonNegative(value, key) },
        "barGap" => theme with { BarGap = Between(value, key, minimum: 0, maximum: 0.9) },
        "barCornerRadius" => theme with { BarCornerRadius = NonNegative(value, key) },
        "areaOpacity" => theme with { AreaOpacity = Between(value, key, minimum: 0, maximum: 1) },
        "spacing" => theme with { Spacing = NonNegative(value, key) },
        "numberFormat" => theme with { NumberFormat = Format(value, key, f => 1234.5.ToString(f, CultureInfo.InvariantCulture)) },
        "dateFormat" => theme with { DateFormat = Format(value, key, f => new DateOnly(2024, 12, 31).ToString(f, CultureInfo.InvariantCulture)) },
        "legendMoreFormat" => theme with { LegendMoreFormat = Format(value, key, f => string.Format(CultureInfo.InvariantCulture, f, 3)) },
        "heatmapLow" => theme with { HeatmapLow = Color(value, key) },
        "heatmapHigh" => theme with { HeatmapHigh = Color(value, key) },
        "positiveColor" => theme with { PositiveColor = Color(value, key) },
        "negativeColor" => theme with { NegativeColor = Color(value, key) },
        _ => throw new FormatException($"Unknown chart theme key '{key}'."),
    };

    /// <summary>One entry of a <c>series</c> list: naming the series (or its position), then how it is drawn.</summary>
    private static ChartSeriesStyle SeriesStyleOf(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("Each entry of 'series' is an object with 'name' or 'index'.");
        }

        var style = new ChartSeriesStyle();

        foreach (var property in value.EnumerateObject())
        {
            var at = "series." + property.Name;
            style = property.Name switch
            {
                "name" => style with { Name = Text(property.Value, at) },
                "index" => style with { Index = Index(property.Value, at) },
                "color" => style with { Color = Color(property.Value, at) },
                "marker" => style with { Marker = Marker(property.Value, at) },
                "dash" => style with { Dash = Dash(property.Value, at) },
                "lineWidth" => style with { LineWidth = NonNegative(property.Value, at) },
                _ => throw new FormatException($"Unknown chart theme key '{at}'."),
            };
        }

        // An entry needs a name or an index. One with both is matched by name only, as Override
        // shows, so its index has no effect.
        if (style.Name is null && style.Index is null)
        {
            throw new FormatException("Each entry of 'series' needs a 'name' or an 'index'.");
        }

        return style;
    }

    /// <exception cref="FormatException">The value is not an array, or holds more than <paramref name="max"/> entries.</exception>
    private static JsonElement.ArrayEnumerator Items(JsonElement value, string key, int max = MaxJsonListLength)
    {
        if (value.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException("'" + key + "' must be an array.");
        }

        // The length is checked before any entry is read, so an oversized list costs no per-entry
        // work.
        if (value.GetArrayLength() > max)
        {
            throw new FormatException($"'{key}' may have at most {max} entries.");
        }

        return value.EnumerateArray();
    }

    private static int Index(JsonElement value, string key)
    {
        // TryGetInt32 fails for 1.5 and for 3e9 alike, and negative indexes are refused, so an
        // index is always 0 to int.MaxValue.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var index) || index < 0)
        {
            throw new FormatException($"'{key}' must be a whole number from 0 to {int.MaxValue}.");
        }

        return index;
    }

    private static double Between(JsonElement value, string key, double minimum, double maximum)
    {
        var number = Number(value, key);
        if (number < minimum || number > maximum)
        {
            throw new FormatException(string.Create(CultureInfo.InvariantCulture, $"'{key}' must be from {minimum} to {maximum}."));
        }

        return number;
    }

    private static string Family(JsonElement value, string key)
    {
        // A single name or a comma separated list of them; every name in the list must be non-empty.
        var family = Text(value, key).Trim();
        // Every comma-separated name must be non-empty once unquoted, so "Times,,serif" and
        // "Times, " are refused.
        if (family.Length == 0 || family.Split(',').Any(name => EngineFonts.Unquote(name).Length == 0))
        {
            throw new FormatException($"'{key}': '{family}' has an empty font family name; name a family, such as {string.Join(", ", FontFamilies)} or one added with d.Fonts(...), or a list of them separated by commas.");
        }

        return family;
    }

    private static string Format(JsonElement value, string key, Func<string, string> sample)
    {
        var format = Text(value, key);

        try
        {
            sample(format);
            return format; // Only to prove the format string parses; the value is what the file wrote.
        }
        catch (FormatException)
        {
            throw new FormatException($"'{key}': '{format}' is not a valid format string.");
        }
    }

    private static string Text(JsonElement value, string key)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new FormatException("'" + key + "' must be a string.");
        }

        return value.GetString()!;
    }

    private static double Number(JsonElement value, string key)
    {
        // Both checks together refuse a number a double cannot hold, whichever way the parser
        // reports the overflow.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number))
        {
            throw new FormatException("'" + key + "' must be a number.");
        }

        return number;
    }

    private static double Positive(JsonElement value, string key)
    {
        var number = Number(value, key);
        // Sizes must be above zero. Widths, radii and spacing may be zero.
        if (number <= 0)
        {
            throw new FormatException("'" + key + "' must be greater than zero.");
        }

        return number;
    }

    private static double NonNegative(JsonElement value, string key)
    {
        var number = Number(value, key);
        if (number < 0)
        {
            throw new FormatException("'" + key + "' must not be negative.");
        }

        return number;
    }

    private static PdfColor Color(JsonElement value, string key)
    {
        var hex = Text(value, key);

        try
        {
            // FromHex's FormatException becomes one naming the key and the value given.
            return DeviceRgb.FromHex(hex);
        }
        catch (FormatException)
        {
            throw new FormatException($"'{key}' must be a colour such as #0A6E5C, not '{hex}'.");
        }
    }

    /// <summary>A hex colour, or <see langword="null"/> for <c>"none"</c> or <see langword="null"/> in the file, which turns the fill off.</summary>
    private static PdfColor? OptionalColor(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Null || (value.ValueKind == JsonValueKind.String && string.Equals(value.GetString(), "none", StringComparison.OrdinalIgnoreCase))
            ? null
            : Color(value, key);

    /// <summary>
    /// Every number in a dash pattern must be non-negative, and a pattern holds at most
    /// MaxJsonDashLength of them.
    /// </summary>
    private static double[] Dash(JsonElement value, string key) => [.. Items(value, key, MaxJsonDashLength).Select(v => NonNegative(v, key))];

    private static MarkerShape Marker(JsonElement value, string key)
    {
        // Hyphens are removed so "triangle-down" matches TriangleDown, ignoring case.
        // Enum.TryParse also accepts digits, so IsDefined refuses a value with no member and the
        // int check refuses a bare number even when it matches one.
        var name = Text(value, key).Replace("-", string.Empty, StringComparison.Ordinal);
        if (!Enum.TryParse<MarkerShape>(name, ignoreCase: true, out var shape)
            || !Enum.IsDefined(shape)
            || int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            throw new FormatException($"'{key}': unknown marker '{value.GetString()}'; use none, circle, square, diamond, triangle, triangle-down, cross or plus.");
        }

        return shape;
    }

    /// <summary>
    /// Parses a theme from a YAML mapping, which reads as <see cref="FromJson(string, ChartTheme?)"/> reads JSON, with the same keys
    /// and the same values under them.
    /// </summary>
    /// <remarks>
    /// <para>Block mappings, block and flow sequences, nested mappings, strings, numbers, booleans and <c>null</c> are read:</para>
    /// <code>
    /// base: dark
    /// fontSize: 9
    /// palette: [ "#0A6E5C", "#B45309" ]
    /// series:
    ///   - name: Sales
    ///     color: "#B45309"
    /// background: none
    /// </code>
    /// <para>
    /// Anchors, aliases, tags and block scalars are a parse error rather than something silently different; nesting deeper than
    /// 32 levels is one as well. A file may start with a UTF-8 BOM, have <c>---</c> or <c>...</c> lines, and carry comments. A colour
    /// must be quoted, because an unquoted <c>#0A6E5C</c> is a comment; the error says so when it catches one.
    /// </para>
    /// </remarks>
    public static ChartTheme FromYaml(string yaml, ChartTheme? baseTheme = null)
    {
        ArgumentNullException.ThrowIfNull(yaml);

        var node = new YamlReader(yaml).Read();
        // Read returns an empty object for a file with no content lines, so an empty file gives
        // the base theme unchanged. A top-level list is refused here.
        if (node is not JsonObject)
        {
            throw new FormatException("A chart theme file holds one mapping of keys and values.");
        }

        // The same reader as the JSON one, so keys, values, limits and error messages cannot drift apart.
        return FromJson(node.ToJsonString(), baseTheme);
    }

    /// <summary>Reads a theme as <see cref="FromYaml(string, ChartTheme?)"/> from a YAML file.</summary>
    /// <exception cref="ArgumentException"><paramref name="path"/> is <see langword="null"/> or empty.</exception>
    /// <exception cref="FileNotFoundException">The file does not exist.</exception>
    /// <exception cref="FormatException">The file is larger than <see cref="MaxJsonFileLength"/> bytes or is not a valid theme.</exception>
    public static async Task<ChartTheme> FromYamlFileAsync(string path, ChartTheme? baseTheme = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        return FromYaml(await ReadThemeFileAsync(path, cancellationToken).ConfigureAwait(false), baseTheme);
    }

    /// <summary>Reads a theme as JSON when its text opens a <c>{</c> after leaving off any BOM and white space, else as YAML.</summary>
    public static ChartTheme Parse(string text, ChartTheme? baseTheme = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The trim is only for the check; the full text is handed on. "  {…" reads as JSON, while
        // "base: dark" and an empty string read as YAML.
        var trimmed = text.AsSpan().TrimStart("\uFEFF \t\r\n");

        return trimmed.Length > 0 && trimmed[0] == '{' ? FromJson(text, baseTheme) : FromYaml(text, baseTheme);
    }

    /// <summary>Restores the theme this scope held before the one it brackets.</summary>
    private sealed class Scope(AsyncLocal<ChartTheme?> slot, ChartTheme? previous) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // A second Dispose does nothing. Without this, it would restore a stale value over
            // whatever a later scope had set.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The slot gets back this scope's own earlier value, whatever is in it now, so nested
            // scopes restore correctly only when disposed innermost first.
            slot.Value = previous;
        }
    }

    /// <summary>
    /// Reads the subset of YAML a theme file uses into a <c>System.Text.Json.Nodes</c> tree: one top-level mapping, block or flow,
    /// with scalars as written and colours quoted. What it does not read is refused rather than half understood.
    /// </summary>
    private sealed partial class YamlReader
    {
        /// <summary>Nesting beyond this is refused.</summary>
        private const int MaxDepth = 32;

        /// <summary>
        /// Number is the 1-based line in the file, for error messages. Indent counts leading
        /// spaces, and Text is the line from there on, without its comment.
        /// </summary>
        private readonly List<(int Number, int Indent, string Text, string Raw)> _lines = [];
        private int _index;

        public YamlReader(string text)
        {
            var number = 0;
            // Line endings are made "\n" first, so CR LF and lone CR files split the same way and
            // no \r ends a value.
            foreach (var raw in text.ReplaceLineEndings("\n").Split('\n'))
            {
                number++;
                var line = raw.TrimStart('\uFEFF');
                // Document markers are dropped wherever they stand, so text on both sides of "---"
                // falls into one mapping, and a key repeated across them is refused as a
                // duplicate.
                if (line.TrimEnd() is "---" or "...")
                {
                    continue;
                }

                // Comments are stripped before the blank check, so a line holding only a comment
                // is dropped and plays no part in indentation.
                var content = StripComment(line, number).TrimEnd();
                if (content.Trim().Length == 0)
                {
                    continue;
                }

                // Indent counts spaces only. A tab found where the text should start is refused,
                // even after some spaces, because it would make the indent depend on tab width.
                var indent = content.Length - content.TrimStart(' ').Length;
                if (content[indent] == '\t')
                {
                    throw Error(number, "indents with a tab; YAML indents with spaces");
                }

                _lines.Add((number, indent, content[indent..], line));
            }
        }

        public JsonNode Read()
        {
            if (_lines.Count == 0)
            {
                return new JsonObject();
            }

            // The first line's indent becomes the top level, so a file indented as a whole still
            // reads.
            var node = Block(_lines[0].Indent, 0);

            // Lines left over after the top block are indented less than the first line.
            return _index >= _lines.Count
                ? node
                : throw Error(_lines[_index].Number, "is indented less than the lines above it");
        }

        private static FormatException Error(int line, string message) =>
            new(string.Create(CultureInfo.InvariantCulture, $"The chart theme is not valid YAML: line {line} {message}."));

        /// <summary>The line without its # comment, taking care not to cut off a # inside quotes or next to another character.</summary>
        /// <exception cref="FormatException">The comment is an unquoted colour after a key, a list item or a list's opening bracket.</exception>
        private static string StripComment(string line, int number)
        {
            char? quote = null;
            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];

                if (quote is { } open)
                {
                    // Inside double quotes a backslash takes the next character with it. Inside
                    // single quotes a doubled '' is a literal quote. Neither closes the string.
                    if ((ch == '\\' && open == '"') || (ch == '\'' && open == '\'' && i + 1 < line.Length && line[i + 1] == '\''))
                    {
                        i++;
                    }
                    else if (ch == open)
                    {
                        quote = null;
                    }

                    continue;
                }

                // A quote opens a quoted scalar only at the start or after a space, tab or one of
                // [{,:-. An apostrophe inside a word, as in "don't", stays plain text, and a #
                // after it can still start a comment.
                if (ch is '"' or '\'' && (i == 0 || " \t[{,:-".Contains(line[i - 1], StringComparison.Ordinal)))
                {
                    quote = ch;
                    continue;
                }

                // A # starts a comment only at the start of the line or after a space or tab, so
                // "a#b" keeps its #.
                if (ch == '#' && (i == 0 || line[i - 1] == '\t' || line[i - 1] == ' '))
                {
                    // A # right after a key's colon, a list dash, a comma or an opening bracket
                    // that holds a hex colour would otherwise vanish as a comment. The key would
                    // then quietly read as null. So "color: #B45309" is refused with the quoted
                    // form to write instead.
                    if (line.AsSpan(0, i).TrimEnd() is [.., ',' or '-' or ':' or '['] && HexColor().IsMatch(line.AsSpan(i)))
                    {
                        throw Error(number, "has a colour without quotes, which YAML reads as a comment; write \"" + HexColor().Match(line[i..]).Value + "\"");
                    }

                    return line[..i];
                }
            }

            return line;
        }

        [GeneratedRegex(@"^#[0-9A-Fa-f]{3,8}\b")]
        private static partial Regex HexColor();

        private void CheckDepth(int depth)
        {
            if (depth > MaxDepth)
            {
                throw Error(_lines[_index].Number, $"nests deeper than {MaxDepth} levels");
            }
        }

        /// <summary>The block that starts at <paramref name="indent"/>: a mapping of keys, or a sequence of values.</summary>
        private JsonNode Block(int indent, int depth)
        {
            CheckDepth(depth);

            // "-" alone or "- " followed by text opens a sequence item. "-5" does not, and goes to
            // Mapping, where it fails as a key.
            return _lines[_index] is { Text: var text } && text.StartsWith('-') && (text.Length == 1 || text[1] == ' ')
                ? Sequence(indent, depth)
                : Mapping(indent, depth, null);
        }

        /// <summary>A run of <c>- value</c> lines at <paramref name="indent"/>, or a value continued on the lines below it.</summary>
        private JsonArray Sequence(int indent, int depth)
        {
            CheckDepth(depth);
            var array = new JsonArray();

            while (_index < _lines.Count && _lines[_index] is { Indent: var at, Text: var text } && at == indent && text.StartsWith('-') && (text.Length == 1 || text[1] == ' '))
            {
                var (number, _, _, _) = _lines[_index];
                var rest = text[1..].TrimStart();

                // A bare "-" takes its value from the more deeply indented lines below it, or is
                // null when there are none.
                if (rest.Length == 0)
                {
                    _index++;
                    array.Add(_index < _lines.Count && _lines[_index].Indent > indent ? Block(_lines[_index].Indent, depth + 1) : null);
                }
                else if (KeyOf(rest, number) is not null)
                {
                    // `- name: Sales` opens a mapping that lines up under its own first key.
                    var inner = indent + (text.Length - rest.Length);
                    // The item line is rewritten in place, with its indent moved to the column of
                    // its first key, and _index is not advanced, so Mapping reads this line
                    // itself. For "  - name: Sales", indent 2 and rest "name: Sales" give inner 2
                    // + 2 = 4, lining up with a "    color:" line below.
                    _lines[_index] = (number, inner, rest, _lines[_index].Raw);
                    array.Add(Mapping(inner, depth + 1, null));
                }
                else
                {
                    _index++;
                    array.Add(Value(rest, number, depth));
                }
            }

            return array;
        }

        /// <summary>The keys read at <paramref name="indent"/>, into <paramref name="into"/> or into a new mapping.</summary>
        private JsonObject Mapping(int indent, int depth, JsonObject? into)
        {
            CheckDepth(depth);
            var mapping = into ?? new JsonObject();

            while (_index < _lines.Count && _lines[_index] is { Indent: var at, Text: var text } && at == indent)
            {
                var (number, _, _, _) = _lines[_index];
                var key = KeyOf(text, number)
                    ?? throw Error(number, "is not a 'key: value' pair: '" + text + "'");

                // A repeated key is refused, not overwritten, so a theme cannot set a value twice
                // and keep only one of them without notice.
                if (mapping.ContainsKey(key.Name))
                {
                    throw Error(number, "repeats the key '" + key.Name + "'");
                }

                _index++;
                if (key.Value.Length > 0)
                {
                    // Inline values (fontSize: 9, markers: [triangle, cross]) sit on the key's own line.
                    mapping[key.Name] = Value(key.Value, number, depth);
                }
                else if (_index >= _lines.Count
                    || (_lines[_index].Indent <= indent && !(_lines[_index].Indent == indent && _lines[_index].Text.StartsWith("- ", StringComparison.Ordinal))))
                {
                    mapping[key.Name] = null;
                }
                else
                {
                    // A deeper line opens a nested block. A "- " line at the key's own indent is
                    // also this key's list, since YAML lets a block sequence sit level with the
                    // key that owns it.
                    mapping[key.Name] = _lines[_index].Indent > indent ? Block(_lines[_index].Indent, depth + 1) : Sequence(indent, depth + 1);
                }
            }

            // A leftover deeper line can only follow a key whose value was already on its own
            // line. For example "fontSize: 9" followed by "  extra: 1" is refused here rather than
            // dropped.
            if (_index < _lines.Count && _lines[_index].Indent > indent)
            {
                throw Error(_lines[_index].Number, "is indented more than the key above it, which already has a value");
            }

            return mapping;
        }

        /// <summary>The key and the remainder of a <c>key: value</c> line, or <see langword="null"/> when the line does not hold one; a colon only closes a key when a space or the end of the line follows it, so a timestamp or a URL inside a value is safe.</summary>
        private static (string Name, string Value)? KeyOf(string text, int number)
        {
            if (text.Length > 0 && text[0] is '"' or '\'')
            {
                var (name, close) = Quoted(text, 0, number);
                var after = text.AsSpan(close).TrimStart();

                return after.StartsWith(":") ? (name, after[1..].Trim().ToString()) : null;
            }

            // A line that opens with [ or { is a flow value, never a key.
            if (text.Length > 0 && text[0] is '[' or '{')
            {
                return null;
            }

            // In a block line a colon closes the key only before a space or the end of the line.
            // "time: 12:30" gives key "time" with value "12:30".
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == ':' && (i + 1 == text.Length || text[i + 1] == ' '))
                {
                    return (text[..i].Trim(), text[(i + 1)..].Trim());
                }
            }

            return null;
        }

        /// <summary>One YAML value: a scalar, <c>null</c>, or a flow sequence or mapping on the line.</summary>
        private static JsonNode? Value(string text, int number, int depth)
        {
            switch (text[0])
            {
                // These indicators open anchors, aliases, tags and block scalars. They are refused
                // so the value is not read as a plain string.
                case '!' or '&' or '*' or '>' or '|':
                    throw Error(number, $"uses '{text[0]}' (anchors, aliases, tags and block scalars), which theme files do not need");
            }

            int i = 0;
            var node = Flow(text, ref i, number, depth, flow: false);
            // Text after a complete value, as in '"a" b', is refused rather than dropped.
            return text[i..].Trim().Length > 0
                ? throw Error(number, "has text after the value: '" + text[i..].Trim() + "'")
                : node;
        }

        /// <summary>A value that opens on its own, <c>{...}</c>, <c>[...]</c> or a quoted scalar, or the rest of the scalar up to a <c>,</c>, <c>]</c> or <c>}</c> closing an enclosing flow.</summary>
        private static JsonNode? Flow(string text, ref int i, int number, int depth, bool flow)
        {
            // Flow parsing is static, so it checks depth itself instead of through CheckDepth,
            // which reads _lines.
            if (depth > MaxDepth)
            {
                throw Error(number, $"nests deeper than {MaxDepth} levels");
            }

            Skip(text, ref i);
            if (i >= text.Length)
            {
                // Nothing left after the spaces is a null entry.
                return null;
            }

            switch (text[i])
            {
                case '[':
                {
                    var array = new JsonArray();
                    i++;
                    Skip(text, ref i);
                    if (i < text.Length && text[i] == ']')
                    {
                        i++;
                        return array;
                    }

                    while (true)
                    {
                        array.Add(Flow(text, ref i, number, depth + 1, flow: true));
                        Skip(text, ref i);
                        if (i >= text.Length || text[i] != ',')
                        {
                            break;
                        }

                        i++;
                    }

                    // The tuple steps i past the closing ']' and yields the array in one
                    // expression.
                    return i < text.Length && text[i] == ']'
                        ? (i++, array).array
                        : throw Error(number, "has a list without its closing ']' (a flow list stays on one line)");
                }

                case '{':
                {
                    var mapping = new JsonObject();
                    i++;
                    Skip(text, ref i);
                    if (i < text.Length && text[i] == '}')
                    {
                        i++;
                        return mapping;
                    }

                    while (true)
                    {
                        Skip(text, ref i);
                        string name;
                        if (i < text.Length && text[i] is '"' or '\'')
                        {
                            (name, i) = Quoted(text, i, number);
                        }
                        else
                        {
                            var start = i;
                            // A key in a flow mapping runs to the first colon, with no space
                            // needed after it, so "{a:1}" gives key "a".
                            while (i < text.Length && text[i] != ':')
                            {
                                i++;
                            }

                            name = text[start..i].Trim();
                        }

                        Skip(text, ref i);
                        if (i >= text.Length || text[i] != ':' || name.Length == 0)
                        {
                            throw Error(number, "has a mapping entry without 'key: value'");
                        }

                        i++;
                        if (mapping.ContainsKey(name))
                        {
                            throw Error(number, "repeats the key '" + name + "'");
                        }

                        mapping[name] = Flow(text, ref i, number, depth + 1, flow: true);
                        Skip(text, ref i);
                        if (i >= text.Length || text[i] != ',')
                        {
                            break;
                        }

                        i++;
                    }

                    return i < text.Length && text[i] == '}'
                        ? (i++, mapping).mapping
                        : throw Error(number, "has a mapping without its closing '}' (a flow mapping stays on one line)");
                }

                case '"' or '\'':
                {
                    var (quoted, next) = Quoted(text, i, number);
                    i = next;
                    return JsonValue.Create(quoted);
                }

                // A # reaches here only where StripComment left it, as in "[#FFF]" after a
                // bracket. A colour there gets the same quoting advice as one after a key.
                case '#':
                    throw Error(number, HexColor().IsMatch(text.AsSpan(i))
                        ? "has a colour without quotes, which YAML does not read as text; write \"" + HexColor().Match(text[i..]).Value + "\""
                        : "has a value that starts with '#'; write it in quotes");

                default:
                {
                    var start = i;
                    // Outside a flow the scalar runs to the end of the line, so "a, b" is one
                    // string. Inside [...] or {...} it stops at the comma or the closing bracket.
                    while (i < text.Length && !(flow && text[i] is ',' or ']' or '}'))
                    {
                        i++;
                    }

                    return Scalar(text[start..i].Trim());
                }
            }
        }

        private static void Skip(string text, ref int i)
        {
            while (i < text.Length && (text[i] == ' ' || text[i] == '\t'))
            {
                i++;
            }
        }

        /// <summary>An empty value, <c>~</c> and <c>null</c> are null, <c>true</c> and <c>false</c> are booleans, numbers are numbers, and anything else is a string.</summary>
        private static JsonValue? Scalar(string text)
        {
            switch (text)
            {
                // Only these spellings are null or boolean. "yes", "on" and "no" stay strings.
                case "" or "~" or "null" or "Null" or "NULL":
                    return null;
                case "true" or "True" or "TRUE":
                    return JsonValue.Create(true);
                case "false" or "False" or "FALSE":
                    return JsonValue.Create(false);
            }

            // The regex comes before double.TryParse, so words it would take, such as "Infinity"
            // or "NaN", stay strings. IsFinite keeps "1e400" a string too, which the JSON side
            // then reports as "must be a number". "007" reads as 7.
            return Number().IsMatch(text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
                ? JsonValue.Create(number)
                : JsonValue.Create(text); // The JSON side decides whether a string was the right thing where one was needed.
        }

        [GeneratedRegex(@"^[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?$")]
        private static partial Regex Number();

        /// <summary>A quoted scalar starting at <paramref name="start"/>, and the index just past its closing quote.</summary>
        private static (string Text, int End) Quoted(string text, int start, int number)
        {
            var quote = text[start];
            var builder = new StringBuilder();

            for (var i = start + 1; i < text.Length; i++)
            {
                var ch = text[i];

                if (quote == '\'' && ch == '\'')
                {
                    if (i + 1 < text.Length && text[i + 1] == '\'')
                    {
                        builder.Append('\'');
                        i++;
                    }
                    else
                    {
                        return (builder.ToString(), i + 1);
                    }
                }
                else if (quote == '"' && ch == '"')
                {
                    return (builder.ToString(), i + 1);
                }
                else if (quote == '"' && ch == '\\' && i + 1 < text.Length)
                {
                    i++;
                    switch (text[i])
                    {
                        case 'n':
                            builder.Append('\n');
                            break;
                        case 't':
                            builder.Append('\t');
                            break;
                        case 'u':
                            builder.Append(HexEscape(text, i + 1, number));
                            i += 4;
                            break;
                        case '"' or '/' or '\\':
                            builder.Append(text[i]);
                            break;
                        default:
                            throw Error(number, $"has an unknown escape '\\{text[i]}' in a quoted string");
                    }
                }
                else
                {
                    builder.Append(ch);
                }
            }

            throw Error(number, "has a quoted string without its closing quote");
        }

        private static char HexEscape(string text, int start, int number)
        {
            var code = 0;
            for (var i = start; i < start + 4; i++)
            {
                var digit = i < text.Length ? HexDigit(text[i]) : -1;
                if (digit < 0)
                {
                    throw Error(number, "has a '\\u' escape without four hex digits in a quoted string");
                }

                // Each digit shifts the code one hex place: "00e9" gives 0, 0, 14, 233.
                code = (code * 16) + digit;
            }

            // One escape makes one UTF-16 unit, so a character outside the Basic Multilingual
            // Plane needs two escapes, one for each surrogate.
            return (char)code;
        }

        private static int HexDigit(char c) => c switch
        {
            >= '0' and <= '9' => c - '0',
            >= 'a' and <= 'f' => c - 'a' + 10,
            >= 'A' and <= 'F' => c - 'A' + 10,
            _ => -1,
        };
    }
}
