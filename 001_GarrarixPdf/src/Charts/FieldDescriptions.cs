/*
 * Shared helpers that turn a chart's numeric fields into text: a sentence giving the series and
 * category counts and each series' extremes, and a string table with one row per category. Callers
 * pass a function that gives each series its labelled value accessors, so each chart kind chooses
 * which fields count. Count sets the number of category positions both helpers use, and Slot
 * places grouped bars inside a category band.
 */
using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Charts;

internal static class FieldDescriptions
{
    /// <summary>
    /// Describes a set of numeric fields: the count of series and of categories, then
    /// for each field its extremes with the categories they fall on.
    /// </summary>
    public static void Describe(Chart chart, ChartTheme theme, StringBuilder text,
        Func<ChartSeries, (string Label, Func<int, double> Value)[]> fields)
    {
        // Count can exceed the number of category labels when a series has more points than there
        // are labels.
        var count = Count(chart);
        text.Append(CultureInfo.InvariantCulture,
            $" of {chart.Series.Count} series over {count} categories");
        if (count > 0)
        {
            text.Append(CultureInfo.InvariantCulture,
                $", from {chart.Category(0)} to {chart.Category(count - 1)}");
        }
        text.Append('.');

        foreach (var series in chart.Series)
        {
            // All of a series' fields are pooled over every category, so its extremes span every
            // field. Non-finite values are dropped, and a series left with no values adds no
            // sentence.
            var values = fields(series).SelectMany(f => Enumerable.Range(0, count).Select(i => (Value: f.Value(i), I: i)))
                .Where(p => double.IsFinite(p.Value)).ToList();
            if (values.Count == 0)
            {
                continue;
            }
            // On ties, the first pair in field-then-category order is kept.
            var low = values.MinBy(p => p.Value);
            var high = values.MaxBy(p => p.Value);
            text.Append(' ');
            if (series.Name.Length > 0)
            {
                text.Append(series.Name).Append(": ");
            }
            text.Append(CultureInfo.InvariantCulture,
                $"from {chart.ValueAxis.Label(low.Value, theme)} ({chart.Category(low.I)}) to {chart.ValueAxis.Label(high.Value, theme)} ({chart.Category(high.I)}).");
        }
    }

    /// <summary>The chart's data as a table, one row per category and one column per field.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Table(Chart chart, ChartTheme theme,
        Func<ChartSeries, (string Label, Func<int, double> Value)[]> fields)
    {
        // The series name prefixes a field label when there are several series or the series is
        // named. Trim removes the space left by an empty name, so an unnamed series among two
        // gives plain "low".
        var columns = chart.Series.SelectMany(s => fields(s)
            .Select(f => (Label: chart.Series.Count > 1 || s.Name.Length > 0 ? (s.Name + " " + f.Label).Trim() : f.Label,
                Value: f.Value))).ToList();
        var rows = new List<IReadOnlyList<string>>
        {
            new List<string> { chart.CategoryAxis.Title ?? string.Empty }
                .Concat(columns.Select(c => c.Label)).ToArray(),
        };
        for (var row = 0; row < Count(chart); row++)
        {
            var i = row;
            rows.Add(new List<string> { chart.Category(row) }
                .Concat(columns.Select(c => double.IsFinite(c.Value(i)) ? chart.ValueAxis.Label(c.Value(i), theme) : string.Empty))
                .ToArray());
        }
        return rows;
    }

    /// <summary>How many category positions a chart's series span.</summary>
    public static int Count(Chart chart) => Math.Max(chart.Categories.Count,
        chart.Series.Count == 0 ? 0 : chart.Series.Max(s => s.PointCount));

    /// <summary>A category's own slot, split evenly among <paramref name="groups"/> bars.</summary>
    public static (double Start, double Width) Slot(ChartContext context, int category, int group, int groups)
    {
        var categories = context.Categories;
        // The gap is clamped to 0–0.9 of the band and split evenly before the first bar and after
        // the last. For example, gap 0.2 with 2 groups gives each bar 0.4 of the band, and group 1
        // starts at 0.1 + 0.4 = 0.5.
        var gap = Math.Clamp(context.Theme.BarGap, 0.0, 0.9);
        // Math.Max guards against division by zero when groups is 0.
        var width = (1 - gap) / Math.Max(1, groups);
        return (categories.BandStart(category) + categories.BandWidth * (gap / 2 + (group * width)),
            categories.BandWidth * width);
    }
}
