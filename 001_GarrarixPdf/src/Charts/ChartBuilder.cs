using System.Globalization;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// Builds a <see cref="Chart"/> from data that knows nothing about charts.
/// </summary>
/// <remarks>
/// <para>
/// Columns, lines and areas draw together, so
/// <c>Column(..).Line(..).Area(..)</c> is a combo chart. Each series may be
/// hung on the <see cref="SecondaryAxis">secondary value axis</see>, which is
/// how a chart carries two measures in different units. Other kinds — pies,
/// scatters, candles — do not combine; adding one alongside columns or lines
/// is an error, because no single picture of the two can be correct.
/// </para>
/// <para>
/// <see cref="Column{T}"/> and the rest accept any number of rows, so a
/// rendered page's data table covers the whole data set rather than only the
/// points that fit on a screen. A value of <c>NaN</c> leaves a gap; infinities
/// are rejected, and rows that share a category are summed.
/// </para>
/// </remarks>
public sealed class ChartBuilder
{
	internal const double DefaultAspectRatio = 1.6;

	private readonly List<string> _categories = [];
	/// <summary>
	/// Ordinal comparison makes "North" and "north" two separate categories.
	/// </summary>
	private readonly Dictionary<string, int> _categoryIndex = new(StringComparer.Ordinal);
	private readonly List<Pending> _series = [];
	private readonly List<ChartAnnotation> _annotations = [];
	private IChartKind? _kind;
	private StackMode _stack;
	private string? _title;
	private ChartTheme? _theme;
	private LegendPosition? _legend;
	private ChartAxis? _valueAxis;
	private ChartAxis? _categoryAxis;
	private ChartAxis? _secondaryAxis;
	private bool _dataLabels;
	private string? _altText;
	private IReadOnlyList<ChartNode> _hierarchy = [];
	private IReadOnlyList<ChartLink> _links = [];
	private (double Min, double Max)? _gaugeRange;
	private bool _smallMultiples;

	/// <summary>The declared size the chart fills its slot within.</summary>
	internal ChartSize Size { get; private set; } = ChartSize.Aspect(DefaultAspectRatio);

	/// <summary>Whether the data is repeated as an accessible table.</summary>
	internal bool WithDataTable { get; private set; }

	/// <summary>Titles the chart.</summary>
	public ChartBuilder Title(string title)
	{
		_title = title;
		return this;
	}

	/// <summary>Styles the chart.</summary>
	public ChartBuilder Theme(ChartTheme theme)
	{
		_theme = theme ?? throw new ArgumentNullException(nameof(theme));
		return this;
	}

	/// <summary>Sets where the legend sits.</summary>
	public ChartBuilder Legend(LegendPosition position)
	{
		_legend = position;
		return this;
	}

	/// <summary>Sets the value axis — the one the values are measured against.</summary>
	public ChartBuilder ValueAxis(ChartAxis axis)
	{
		_valueAxis = axis ?? throw new ArgumentNullException(nameof(axis));
		return this;
	}

	/// <summary>Sets the category axis. By default it shows no gridlines of its own.</summary>
	public ChartBuilder CategoryAxis(ChartAxis axis)
	{
		_categoryAxis = axis ?? throw new ArgumentNullException(nameof(axis));
		return this;
	}

	/// <summary>
	/// Sets the second value axis — the one a series against
	/// <see cref="ChartSeries.SecondaryAxis"/> is measured by.
	/// </summary>
	public ChartBuilder SecondaryAxis(ChartAxis axis)
	{
		_secondaryAxis = axis ?? throw new ArgumentNullException(nameof(axis));
		return this;
	}

	/// <summary>Fixes the order categories appear in. They are otherwise met in order of use.</summary>
	public ChartBuilder Categories(IEnumerable<string> categories)
	{
		ArgumentNullException.ThrowIfNull(categories);
		// Registering names only fixes their indices. Categories met later in the data are
		// appended after them.
		foreach (var category in categories) CategoryIndex(category);
		return this;
	}

	/// <summary>Stacks the bars or columns rather than side by side.</summary>
	public ChartBuilder Stacked()
	{
		// Stacking is read only in Build, through KindOf, and only columns, bars and areas use it.
		// Its position among the series calls does not matter.
		_stack = StackMode.Stacked;
		return this;
	}

	/// <summary>Stacks them as shares of a whole rather than in values.</summary>
	public ChartBuilder Percent()
	{
		_stack = StackMode.Percent;
		return this;
	}

	/// <summary>Draws every series in one explicit kind, overriding what the series family implies.</summary>
	public ChartBuilder Kind(IChartKind kind)
	{
		_kind = kind ?? throw new ArgumentNullException(nameof(kind));
		return this;
	}

	/// <summary>Shows each value beside its mark.</summary>
	public ChartBuilder DataLabels(bool on = true)
	{
		_dataLabels = on;
		return this;
	}

	/// <summary>Sets the alternative text.</summary>
	public ChartBuilder AltText(string text)
	{
		_altText = text;
		return this;
	}

	/// <summary>
	/// Repeats the data as an ordinary, selectable table directly below the
	/// chart — the accessible form of it, and the text a search engine or a
	/// copy-and-paste reads.
	/// </summary>
	public ChartBuilder DataTable(bool on = true)
	{
		WithDataTable = on;
		return this;
	}

	/// <summary>Fixes the chart's height, in points, within whatever slot it is given.</summary>
	public ChartBuilder Height(double height)
	{
		// Height, AspectRatio and Fill each replace Size, so the last call wins.
		Size = ChartSize.Fixed(height);
		return this;
	}

	/// <summary>Makes the chart's height a multiple of its width once that width is known.</summary>
	public ChartBuilder AspectRatio(double ratio)
	{
		Size = ChartSize.Aspect(ratio);
		return this;
	}

	/// <summary>Fills the slot, with a floor so a short one still has room to read.</summary>
	public ChartBuilder Fill(double minHeight = 120)
	{
		Size = ChartSize.Fill(minHeight);
		return this;
	}

	/// <summary>Adds a mark across the chart that is not data.</summary>
	public ChartBuilder Annotate(ChartAnnotation annotation)
	{
		_annotations.Add(annotation ?? throw new ArgumentNullException(nameof(annotation)));
		return this;
	}

	/// <summary>Draws a horizontal line at a value, with its own label.</summary>
	public ChartBuilder ReferenceLine(double value, string? label = null, PdfColor? color = null, bool secondaryAxis = false) =>
		Annotate(new ReferenceLine(value) { Label = label, Color = color, SecondaryAxis = secondaryAxis });

	/// <summary>Shades a horizontal band between two values, with its own label.</summary>
	public ChartBuilder Band(double from, double to, string? label = null, PdfColor? color = null) =>
		Annotate(new ReferenceBand(from, to) { Label = label, Color = color });

	/// <summary>Adds an already-built series.</summary>
	/// <param name="kind">The kind this one is drawn in, overriding what its family and the chart suggest.</param>
	public ChartBuilder Series(ChartSeries series, IChartKind? kind = null)
	{
		ArgumentNullException.ThrowIfNull(series);
		// An already-built series counts as the column family, so it combines with columns, lines
		// and areas but not with pies or scatters.
		_series.Add(new Pending(Family.Column, series.Name, null, series, kind));
		return this;
	}

	/// <summary>Vertical bars: one per <paramref name="x"/>, however many rows share the category.</summary>
	public ChartBuilder Column<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y,
		string? name = null, PdfColor? color = null, bool secondaryAxis = false) =>
		AddCategory(Family.Column, data, x, y, name, color, secondaryAxis);

	/// <summary>Horizontal bars.</summary>
	public ChartBuilder Bar<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y, string? name = null, PdfColor? color = null) =>
		AddCategory(Family.Bar, data, x, y, name, color, false);

	/// <summary>A polyline through values at categories.</summary>
	public ChartBuilder Line<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y,
		string? name = null, PdfColor? color = null, bool secondaryAxis = false) =>
		AddCategory(Family.Line, data, x, y, name, color, secondaryAxis);

	/// <summary>An XY line, whose points are joined by straight segments.</summary>
	public ChartBuilder Line<T>(IEnumerable<T> data, Func<T, double> x, Func<T, double> y,
		string? name = null, PdfColor? color = null) =>
		AddXY(Family.ScatterLine, data, x, y, null, name, color, false);

	/// <summary>An XY line over dates. The horizontal axis is drawn as dates.</summary>
	public ChartBuilder Line<T>(IEnumerable<T> data, Func<T, DateOnly> x, Func<T, double> y,
		string? name = null, PdfColor? color = null)
	{
		ArgumentNullException.ThrowIfNull(x);
		// DayNumber turns each date into a whole number of days, so the line is plotted on numbers
		// and the axis only shows them as dates.
		return AddXY(Family.ScatterLine, data, d => x(d).DayNumber, y, null, name, color, true);
	}

	/// <summary>A line that steps rather than slopes between values.</summary>
	public ChartBuilder StepLine<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y,
		string? name = null, PdfColor? color = null) =>
		AddCategory(Family.StepLine, data, x, y, name, color, false);

	/// <summary>A smoothed line through the values.</summary>
	public ChartBuilder Spline<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y,
		string? name = null, PdfColor? color = null) =>
		AddCategory(Family.Spline, data, x, y, name, color, false);

	/// <summary>A filled line, down to its axis.</summary>
	public ChartBuilder Area<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y,
		string? name = null, PdfColor? color = null) =>
		AddCategory(Family.Area, data, x, y, name, color, false);

	/// <summary>A pie over categories, summing rows that share one.</summary>
	public ChartBuilder Pie<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y, string? name = null) =>
		AddCategory(Family.Pie, data, x, y, name, null, false);

	/// <summary>A pie with its middle cut away.</summary>
	public ChartBuilder Donut<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y, string? name = null) =>
		AddCategory(Family.Donut, data, x, y, name, null, false);

	/// <summary>A donut that spans half a turn.</summary>
	public ChartBuilder HalfDonut<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y, string? name = null) =>
		AddCategory(Family.HalfDonut, data, x, y, name, null, false);

	/// <summary>A funnel, one band per category in the order given.</summary>
	public ChartBuilder Funnel<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y, string? name = null) =>
		AddCategory(Family.Funnel, data, x, y, name, null, false);

	/// <summary>Bars that continue from the end of the previous one, with totals.</summary>
	public ChartBuilder Waterfall<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y, string? name = null) =>
		AddCategory(Family.Waterfall, data, x, y, name, null, false);

	/// <summary>A closed polygon, one corner per category.</summary>
	public ChartBuilder Radar<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y,
		string? name = null, PdfColor? color = null) =>
		AddCategory(Family.Radar, data, x, y, name, color, false);

	/// <summary>Points against two numeric axes.</summary>
	public ChartBuilder Scatter<T>(IEnumerable<T> data, Func<T, double> x, Func<T, double> y,
		string? name = null, PdfColor? color = null) =>
		AddXY(Family.Scatter, data, x, y, null, name, color, false);

	/// <summary>A scatter whose third measure sets the size of each point.</summary>
	public ChartBuilder Bubble<T>(IEnumerable<T> data, Func<T, double> x, Func<T, double> y,
		Func<T, double> size, string? name = null, PdfColor? color = null)
	{
		ArgumentNullException.ThrowIfNull(size);
		return AddXY(Family.Bubble, data, x, y, size, name, color, false);
	}

	/// <summary>A grid of cells taken from three fields: the column, the row and the cell's value.</summary>
	public ChartBuilder Heatmap<T>(IEnumerable<T> data, Func<T, string> column, Func<T, string> row, Func<T, double> value)
	{
		ArgumentNullException.ThrowIfNull(data);
		ArgumentNullException.ThrowIfNull(column);
		ArgumentNullException.ThrowIfNull(row);
		ArgumentNullException.ThrowIfNull(value);
		// One series per row.
		foreach (var group in data.GroupBy(row, StringComparer.Ordinal))
			AddCategory(Family.Heatmap, group, column, value, group.Key, null, false);
		return this;
	}

	/// <summary>A needle showing one value within its range.</summary>
	public ChartBuilder Gauge(double value, double min = 0, double max = 100, string? name = null, PdfColor? color = null)
	{
		// A NaN end passes the first comparison, since every comparison with NaN is false, and is
		// then caught by the finiteness checks.
		if (max <= min || !double.IsFinite(min) || !double.IsFinite(max))
			throw new ArgumentOutOfRangeException(nameof(max), max, "A gauge needs finite ends and a maximum above its minimum.");
		_gaugeRange = (min, max);
		_series.Add(new Pending(Family.Gauge, name ?? string.Empty, null, new ChartSeries(name ?? string.Empty, [value], color), null));
		return this;
	}

	/// <summary>A bar or column spanning from <paramref name="low"/> to <paramref name="high"/>.</summary>
	public ChartBuilder Range<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> low, Func<T, double> high,
		Func<T, double>? value = null, string? name = null, PdfColor? color = null)
	{
		// Without a value field each row gets NaN, a gap, in the value column. Columns come back
		// in the order the fields are passed: low, high, value.
		var columns = Columns(data, x, low, high, value ?? (_ => double.NaN));
		return AddPoints(Family.Range, new ChartSeries(name ?? string.Empty, columns[2], color)
		{
			Low = columns[0], High = columns[1],
		});
	}

	/// <summary>Open-high-low-close sticks and bodies.</summary>
	public ChartBuilder Candlestick<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> open, Func<T, double> high,
		Func<T, double> low, Func<T, double> close, string? name = null) =>
		AddPrices(Family.Candlestick, data, x, open, high, low, close, name);

	/// <summary>Open-high-low-close as plain sticks with a small tick each side.</summary>
	public ChartBuilder Ohlc<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> open, Func<T, double> high,
		Func<T, double> low, Func<T, double> close, string? name = null) =>
		AddPrices(Family.Ohlc, data, x, open, high, low, close, name);

	/// <summary>One box and its whiskers per category, from its raw values.</summary>
	public ChartBuilder BoxPlot<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> value,
		string? name = null, PdfColor? color = null)
	{
		ArgumentNullException.ThrowIfNull(data);
		ArgumentNullException.ThrowIfNull(x);
		ArgumentNullException.ThrowIfNull(value);
		var groups = new Dictionary<int, List<double>>();
		foreach (var item in data)
		{
			// A null category becomes the empty string, which is a category of its own.
			var c = CategoryIndex(x(item) ?? string.Empty);
			(groups.TryGetValue(c, out var list) ? list : groups[c] = []).Add(value(item));
		}
		// Category indices are shared by every series, so the array is sized by the highest index
		// met. Indices that no row reached stay null, and AddBoxes turns them into a NaN median.
		// For example, with A and B already known and values only for C, the array holds [null,
		// null, box].
		var boxes = new BoxStatistics[groups.Count == 0 ? 0 : groups.Keys.Max() + 1];
		foreach (var (c, values) in groups) boxes[c] = BoxStatistics.FromValues(values);
		return AddBoxes(boxes, name, color);
	}

	/// <summary>One box and its whiskers per category, from statistics already computed.</summary>
	public ChartBuilder BoxPlot<T>(IEnumerable<T> data, Func<T, string> x, Func<T, BoxStatistics> statistics,
		string? name = null, PdfColor? color = null)
	{
		ArgumentNullException.ThrowIfNull(data);
		ArgumentNullException.ThrowIfNull(x);
		ArgumentNullException.ThrowIfNull(statistics);
		var entries = data.Select(item => (Category: CategoryIndex(x(item) ?? string.Empty), Box: statistics(item))).ToList();
		// A second entry for the same category replaces the first rather than merging with it.
		var boxes = new BoxStatistics[entries.Count == 0 ? 0 : entries.Max(p => p.Category) + 1];
		foreach (var entry in entries) boxes[entry.Category] = entry.Box;
		return AddBoxes(boxes, name, color);
	}

	/// <summary>Adjacent columns over equal-width ranges of the values.</summary>
	public ChartBuilder Histogram<T>(IEnumerable<T> data, Func<T, double> value, int? bins = null,
		string? name = null, PdfColor? color = null)
	{
		ArgumentNullException.ThrowIfNull(data);
		ArgumentNullException.ThrowIfNull(value);
		var values = new Dictionary<int, double>();
		foreach (var bin in ChartBinning.Bins(data.Select(value), bins))
		{
			// Formatting uses the invariant culture so labels do not change with the thread's
			// culture. Two bins whose bounds format alike map to one category, and the later count
			// replaces the earlier one.
			var label = string.Create(CultureInfo.InvariantCulture, $"{bin.From:G}–{bin.To:G}");
			values[CategoryIndex(label)] = bin.Count;
		}
		_series.Add(new Pending(Family.Histogram, name ?? string.Empty, values, null, null) { Color = color });
		return this;
	}

	/// <summary>Wedges whose angle and radius both stand for the value.</summary>
	public ChartBuilder PolarArea<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y, string? name = null) =>
		AddCategory(Family.PolarArea, data, x, y, name, null, false);

	/// <summary>A hierarchy as concentric rings.</summary>
	public ChartBuilder Sunburst(IEnumerable<ChartNode> roots) =>
		AddHierarchy(Family.Sunburst, roots);

	/// <summary>Rows grouped by one field and sized by another, flattened to a one-level treemap.</summary>
	public ChartBuilder Treemap<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> y) =>
		AddCategory(Family.Treemap, data, x, y, null, null, false);

	/// <summary>The data as a tree, every rectangle's size set by its total.</summary>
	public ChartBuilder Treemap(IEnumerable<ChartNode> roots) =>
		AddHierarchy(Family.Treemap, roots);

	/// <summary>Bands between source and target whose width is the value, in the rows' order.</summary>
	public ChartBuilder Sankey<T>(IEnumerable<T> data, Func<T, string> from, Func<T, string> to, Func<T, double> value)
	{
		ArgumentNullException.ThrowIfNull(data);
		ArgumentNullException.ThrowIfNull(from);
		ArgumentNullException.ThrowIfNull(to);
		ArgumentNullException.ThrowIfNull(value);
		// A fresh array is built on each call instead of growing the old one, so a chart already
		// built keeps the links it was given. Each call also adds one empty Sankey series, which
		// is what gives the chart the Sankey family.
		_links = new List<ChartLink>(_links).Concat(
			data.Select(d => new ChartLink(from(d) ?? string.Empty, to(d) ?? string.Empty, value(d)))).ToArray();
		return AddPoints(Family.Sankey, new ChartSeries(string.Empty, []));
	}

	/// <summary>One translucent bar per task's span, edged solid up to its done fraction.</summary>
	public ChartBuilder Gantt<T>(IEnumerable<T> data, Func<T, string> task, Func<T, DateOnly> start, Func<T, DateOnly> end,
		Func<T, double>? done = null, string? name = null, PdfColor? color = null)
	{
		ArgumentNullException.ThrowIfNull(start);
		ArgumentNullException.ThrowIfNull(end);
		// DayNumber turns start and end into whole day counts, so they sit as plain numbers on the
		// value axis, which Build makes a date axis. Without a done field each task's fraction is
		// NaN.
		var columns = Columns(data, task, item => start(item).DayNumber, item => end(item).DayNumber, done ?? (_ => double.NaN));
		return AddPoints(Family.Gantt, new ChartSeries(name ?? string.Empty, columns[2], color)
		{
			Low = columns[0], High = columns[1],
		});
	}

	/// <summary>Two bars per category: the filled one is the value, with a target line across it.</summary>
	public ChartBuilder Bullet<T>(IEnumerable<T> data, Func<T, string> x, Func<T, double> actual, Func<T, double> target,
		string? name = null, string targetName = "Target")
	{
		var columns = Columns(data, x, actual, target);
		// The actual series is added before the target, so the chart receives them in that order.
		AddPoints(Family.Bullet, new ChartSeries(name ?? string.Empty, columns[0]));
		return AddPoints(Family.Bullet, new ChartSeries(targetName ?? string.Empty, columns[1]));
	}

	/// <summary>One large figure per value, in the order given.</summary>
	public ChartBuilder Kpi(string name, IEnumerable<double> values, PdfColor? color = null)
	{
		ArgumentNullException.ThrowIfNull(name);
		return AddPoints(Family.Kpi, new ChartSeries(name, values, color));
	}

	/// <summary>Small multiples of the same kind, one panel per series, each on its own axes.</summary>
	public ChartBuilder SmallMultiples(bool on = true)
	{
		_smallMultiples = on;
		return this;
	}

	/// <summary>Error bars on the most recently added series.</summary>
	public ChartBuilder ErrorBars(IEnumerable<double> plus, IEnumerable<double>? minus = null)
	{
		ArgumentNullException.ThrowIfNull(plus);
		if (_series.Count == 0) throw new InvalidOperationException("Add a series before its error bars.");
		var last = _series[^1];
		// Pending is an immutable record, so the last entry is replaced by a copy. The bars attach
		// to whatever was added last: after Bullet that is the target series, and after Heatmap it
		// is the last row's series. Both sequences are read into lists now, so later changes to
		// them do not reach the chart.
		_series[^1] = last with
		{
			ErrorPlus = new List<double>(plus),
			ErrorMinus = minus is null ? null : new List<double>(minus),
		};
		return this;
	}

	/// <summary>Four prices per category, sharing one validation path.</summary>
	private ChartBuilder AddPrices<T>(Family family, IEnumerable<T> data, Func<T, string> x,
		Func<T, double> open, Func<T, double> high, Func<T, double> low, Func<T, double> close,
		string? name)
	{
		var columns = Columns(data, x, open, high, low, close);
		return AddPoints(family, new ChartSeries(name ?? string.Empty, columns[3])
		{
			Open = columns[0], High = columns[1], Low = columns[2],
		});
	}

	/// <summary>Stores precomputed statistics, gaps filling categories no row produced.</summary>
	private ChartBuilder AddBoxes(BoxStatistics[] boxes, string? name, PdfColor? color) =>
		AddPoints(Family.BoxPlot, new ChartSeries(name ?? string.Empty,
			boxes.Select(b => b?.Median ?? double.NaN), color) { Boxes = boxes });

	/// <summary>Appends the roots to the chart's hierarchy and adds an empty series for them.</summary>
	private ChartBuilder AddHierarchy(Family family, IEnumerable<ChartNode> roots)
	{
		ArgumentNullException.ThrowIfNull(roots);
		// As with links, a new array on each call leaves a chart already built with the hierarchy
		// it was given.
		_hierarchy = new List<ChartNode>(_hierarchy).Concat(roots).ToArray();
		return AddPoints(family, new ChartSeries(string.Empty, []));
	}

	/// <summary>Accepts a <see cref="ChartSeries"/> whose values already stand one per category.</summary>
	private ChartBuilder AddPoints(Family family, ChartSeries series)
	{
		_series.Add(new Pending(family, series.Name, null, series, null));
		return this;
	}

	/// <summary>Reads each row's fields into one column per field, NaN where a category has no row.</summary>
	private double[][] Columns<T>(IEnumerable<T> data, Func<T, string> x, params Func<T, double>[] fields)
	{
		ArgumentNullException.ThrowIfNull(data);
		ArgumentNullException.ThrowIfNull(x);
		foreach (var field in fields) ArgumentNullException.ThrowIfNull(field);
		var rows = new List<(int Category, double[] Values)>();
		foreach (var item in data)
		{
			var values = fields.Select(f => f(item)).ToArray();
			if (values.Any(double.IsInfinity))
				throw new ArgumentException("Chart values must be finite numbers, or NaN for a gap.", nameof(data));
			rows.Add((CategoryIndex(x(item) ?? string.Empty), values));
		}
		// The columns run only to the highest category index this data used, not to the chart's
		// full category count. Earlier categories that this data skips stay NaN. For example, with
		// A and B already known and rows only for C, each column is [NaN, NaN, c]. Two rows for
		// one category are not summed; the later row's values win.
		var count = rows.Count == 0 ? 0 : rows.Max(r => r.Category) + 1;
		var columns = fields.Select(_ => Enumerable.Repeat(double.NaN, count).ToArray()).ToArray();
		foreach (var (c, values) in rows)
			for (var i = 0; i < fields.Length; i++) columns[i][c] = values[i];
		return columns;
	}

	/// <summary>Builds the chart, deciding from the series family whether the kind was given or must be applied throughout.</summary>
	public Chart Build()
	{
		// Distinct keeps the order in which families were first added, and that order picks the
		// combo's base kind. A line added before columns makes a line chart with column series,
		// not the reverse.
		var families = _series.Select(s => s.Family).Distinct().ToList();
		IChartKind kind;
		var perSeries = new IChartKind?[_series.Count];
		if (_kind is not null) kind = _kind;
		else if (families.Count == 0) kind = ChartKind.Column;
		else if (families.Count == 1) kind = KindOf(families[0]);
		else if (families.All(f => f is Family.Column or Family.Line or Family.StepLine or Family.Spline or Family.Area))
		{
			// The first family sets the chart's kind; a series of another
			// family keeps its own.
			kind = KindOf(families[0]);
			// A series whose family matches the chart's kind gets null here and draws in the
			// chart's kind.
			for (var s = 0; s < _series.Count; s++)
				perSeries[s] = _series[s].Family == families[0] ? null : KindOf(_series[s].Family);
		}
		else if (families.All(f => f is Family.Scatter or Family.ScatterLine or Family.Bubble) && !families.Contains(Family.Bubble))
		{
			// Scatters and XY lines join as one XY chart.
			kind = ChartKind.ScatterLine;
			for (var s = 0; s < _series.Count; s++) perSeries[s] = null;
		}
		else throw new InvalidOperationException(
			$"These series cannot share one chart: {string.Join(", ", families)}. " +
			"Columns, lines and areas combine; the other kinds stand alone.");

		var series = new List<ChartSeries>(_series.Count);
		for (var s = 0; s < _series.Count; s++)
		{
			var pending = _series[s];
			// Values is set whenever Series is null, because only AddCategory and Histogram leave
			// Series null and both fill Values. The dictionary is spread over every category known
			// at Build time, so a category first met after this series was added reads as NaN
			// here.
			var built = pending.Series ?? new ChartSeries(pending.Name,
				Enumerable.Range(0, _categories.Count).Select(c => pending.Values!.TryGetValue(c, out var v) ? v : double.NaN),
				pending.Color);
			// A kind passed to Series wins over the one the combo rules give.
			var perSeriesKind = pending.Kind ?? perSeries[s];
			var swapMarks = kind == ChartKind.ScatterLine && pending.Family == Family.Scatter;
			// The series is copied only when some per-series setting differs from what it already
			// holds; otherwise the added object is used as it is. Only the properties named below
			// reach the copy.
			if (perSeriesKind is not null || pending.SecondaryAxis || swapMarks || pending.X is not null || pending.Sizes is not null)
				built = new ChartSeries(built.Name, built.Values, built.Color)
				{
					Kind = perSeriesKind ?? built.Kind,
					SecondaryAxis = pending.SecondaryAxis || built.SecondaryAxis,
					X = pending.X ?? built.X, Sizes = pending.Sizes ?? built.Sizes,
					Open = built.Open, High = built.High, Low = built.Low, Boxes = built.Boxes,
					ErrorPlus = built.ErrorPlus, ErrorMinus = built.ErrorMinus,
					// A scatter among XY lines keeps its points unjoined.
					LineWidth = swapMarks ? 0 : built.LineWidth,
					Marker = swapMarks ? MarkerShape.Circle : built.Marker,
					Dash = built.Dash,
				};
			// Error bars are applied after the copy above so that the copy cannot drop them.
			if (pending.ErrorPlus is { } plus) built = built.WithErrors(plus, pending.ErrorMinus);
			series.Add(built);
		}

		var category = _categoryAxis ?? new ChartAxis { Gridlines = false };
		// Only the date overload of Line sets Dates. The axis becomes a date axis unless the
		// caller's category axis already names a type other than Auto.
		if (_series.Any(s => s.Dates) && (_categoryAxis?.Type) is null or ChartAxisType.Auto)
			category = category with { Type = ChartAxisType.Date };
		// A Gantt's value runs along dates, so its axis becomes a date axis
		// unless the caller already chose one.
		var value = _valueAxis ?? new ChartAxis();
		if (families.Contains(Family.Gantt) && (_valueAxis?.Type) is null or ChartAxisType.Auto)
			value = value with { Type = ChartAxisType.Date };
		// Kinds that draw no axes ignore the small-multiples flag. This runs after the kind is
		// settled, so an explicit Kind is wrapped too.
		if (_smallMultiples && kind.UsesAxes) kind = ChartKind.SmallMultiplesOf(kind);
		// The gauge range fills only the ends that the value axis leaves open, so a caller's Min
		// or Max wins. For example, Gauge(40, 0, 200) with a value axis whose Max is 150 gives an
		// axis from 0 to 150. Only the last gauge's range is kept.
		if (_gaugeRange is { } range)
			value = value with
			{
				Min = value.Min ?? range.Min,
				Max = value.Max ?? range.Max,
			};
		return new Chart(kind, _categories, series)
		{
			Title = _title,
			Theme = _theme,
			Legend = _legend,
			ValueAxis = value,
			CategoryAxis = category,
			SecondaryAxis = _secondaryAxis ?? new ChartAxis { Gridlines = false },
			Annotations = [.. _annotations],
			DataLabels = _dataLabels,
			AltText = _altText,
			Hierarchy = _hierarchy,
			Links = _links,
		};
	}

	/// <summary>The orientation a family of series implies, honouring the chart's <see cref="StackMode"/>.</summary>
	private IChartKind KindOf(Family family) => family switch
	{
		Family.Column => _stack switch
		{
			StackMode.Stacked => ChartKind.StackedColumn,
			StackMode.Percent => ChartKind.PercentColumn,
			_ => ChartKind.Column,
		},
		Family.Bar => _stack switch
		{
			StackMode.Stacked => ChartKind.StackedHorizontalBar,
			StackMode.Percent => ChartKind.PercentHorizontalBar,
			_ => ChartKind.HorizontalBar,
		},
		Family.Area => _stack switch
		{
			StackMode.Stacked => ChartKind.StackedArea,
			StackMode.Percent => ChartKind.PercentArea,
			_ => ChartKind.Area,
		},
		Family.Line => ChartKind.Line,
		Family.StepLine => ChartKind.StepLine,
		Family.Spline => ChartKind.Spline,
		Family.Pie => ChartKind.Pie,
		Family.Donut => ChartKind.Donut,
		Family.HalfDonut => ChartKind.HalfDonut,
		Family.Funnel => ChartKind.Funnel,
		Family.Waterfall => ChartKind.Waterfall,
		Family.Radar => ChartKind.Radar,
		Family.Gauge => ChartKind.Gauge,
		Family.Heatmap => ChartKind.Heatmap,
		Family.Scatter => ChartKind.Scatter,
		Family.ScatterLine => ChartKind.ScatterLine,
		Family.Range => ChartKind.Range,
		Family.Candlestick => ChartKind.Candlestick,
		Family.Ohlc => ChartKind.Ohlc,
		Family.BoxPlot => ChartKind.BoxPlot,
		Family.Histogram => ChartKind.Histogram,
		Family.PolarArea => ChartKind.PolarArea,
		Family.Sunburst => ChartKind.Sunburst,
		Family.Treemap => ChartKind.Treemap,
		Family.Sankey => ChartKind.Sankey,
		Family.Gantt => ChartKind.Gantt,
		Family.Bullet => ChartKind.Bullet,
		Family.Kpi => ChartKind.Kpi,
		_ => ChartKind.Bubble,
	};

	/// <summary>Sums rows that share a category, the way spreadsheets do with repeated keys.</summary>
	private ChartBuilder AddCategory<T>(Family family, IEnumerable<T> data, Func<T, string> x, Func<T, double> y,
		string? name, PdfColor? color, bool secondaryAxis)
	{
		ArgumentNullException.ThrowIfNull(data);
		ArgumentNullException.ThrowIfNull(x);
		ArgumentNullException.ThrowIfNull(y);
		var values = new Dictionary<int, double>();
		foreach (var item in data)
		{
			var c = CategoryIndex(x(item) ?? string.Empty);
			var value = y(item);
			if (double.IsInfinity(value)) throw new ArgumentException("Chart values must be finite numbers, or NaN for a gap.", nameof(y));
			// Rows that share a category are summed, so 2 and then 5 give 7. A stored NaN is not
			// carried into the sum: the next row's value replaces it, so NaN and then 5 give 5. A NaN
			// row adds nothing to a sum, so 5, NaN and then 3 give 8.
			values[c] = values.TryGetValue(c, out var sum) && double.IsFinite(sum) ? (double.IsNaN(value) ? sum : sum + value) : value;
		}
		_series.Add(new Pending(family, name ?? string.Empty, values, null, null)
			{ Color = color, SecondaryAxis = secondaryAxis });
		return this;
	}

	/// <summary>An XY series: a value per <paramref name="x"/> and <paramref name="y"/>, optionally a size too.</summary>
	private ChartBuilder AddXY<T>(Family family, IEnumerable<T> data, Func<T, double> x, Func<T, double> y,
		Func<T, double>? size, string? name, PdfColor? color, bool dates)
	{
		ArgumentNullException.ThrowIfNull(data);
		ArgumentNullException.ThrowIfNull(x);
		ArgumentNullException.ThrowIfNull(y);
		// The rows are read once into a list so that x, y and sizes all come from the same pass,
		// even for a sequence that can be enumerated only once.
		var rows = data.ToList();
		var series = new ChartSeries(name ?? string.Empty, rows.Select(y).ToList(), color);
		_series.Add(new Pending(family, series.Name, null, series, null)
		{
			X = new List<double>(rows.Select(x)),
			Sizes = size is null ? null : new List<double>(rows.Select(size)),
			Dates = dates,
		});
		return this;
	}

	/// <summary>Returns the index a category has, adding it on first sight.</summary>
	private int CategoryIndex(string category)
	{
		if (!_categoryIndex.TryGetValue(category, out var index))
		{
			index = _categories.Count;
			_categories.Add(category);
			_categoryIndex[category] = index;
		}
		return index;
	}

	/// <summary>A series as collected, before the chart knew its size.</summary>
	private sealed record Pending(
		Family Family,
		string Name,
		Dictionary<int, double>? Values,
		ChartSeries? Series,
		IChartKind? Kind)
	{
		/// <summary>The series' colour.</summary>
		public PdfColor? Color { get; init; }

		/// <summary>Hangs it off the secondary value axis.</summary>
		public bool SecondaryAxis { get; init; }

		/// <summary>The scatter's x values, overriding the category axis.</summary>
		public IReadOnlyList<double>? X { get; init; }

		/// <summary>Bubble sizes, one per X.</summary>
		public IReadOnlyList<double>? Sizes { get; init; }

		/// <summary>Whether the horizontal axis is a date axis.</summary>
		public bool Dates { get; init; }

		/// <summary>Error above each mark.</summary>
		public IReadOnlyList<double>? ErrorPlus { get; init; }

		/// <summary>Error below each mark.</summary>
		public IReadOnlyList<double>? ErrorMinus { get; init; }
	}

	/// <summary>The shape a series was added as.</summary>
	private enum Family
	{
		Column, Bar, Line, StepLine, Spline, Area,
		Pie, Donut, HalfDonut, Funnel, Waterfall, Radar, Gauge,
		Heatmap, Scatter, ScatterLine, Bubble, Range,
		Candlestick, Ohlc, BoxPlot, Histogram,
		PolarArea, Sunburst, Treemap, Sankey, Gantt,
		Bullet, Kpi,
	}
}
