/*
 * Turns template data for charts into chart objects: series with optional per-point lists and box
 * statistics, trees of named nodes, and weighted links between names. Each reader pulls named
 * members through TemplateValues, converts entries with ChartNumber, and throws FormatException
 * naming what is missing or malformed. ReadChartSeries notes in a caller-supplied set which of x,
 * low and high held dates. ReadChartNode recurses through children, bounded by the configured
 * maximum depth.
 */
using System.Globalization;
using Garrarix.Pdf.Charts;

namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer
{
    // ------------------------- chart data ---------------------------------

    private ChartSeries ReadChartSeries(object? item, HashSet<string> dates)
    {
        var name = TemplateValues.Member(item, "name", out var hasName);
        var values = TemplateValues.Member(item, "values", out var hasValues);
        var boxes = ReadBoxes(item);
        // Since && binds tighter than ||, this rejects a missing name, or missing values when no
        // boxes were given either.
        if (!hasName || !hasValues && boxes is null)
            throw new FormatException("a chart series is an object with name and values (or boxes, for a box plot).");
        // When values are present they win over boxes; otherwise each box contributes its median
        // and a null box contributes NaN, so there is one number per box.
        var numbers = hasValues
            ? Items(values, "values of a series").Select(ChartNumber).ToList()
            : boxes!.Select(b => b?.Median ?? double.NaN).ToList();
        return new ChartSeries(TemplateValues.Text(name, _state.Culture), numbers, null)
        {
            Boxes = boxes,
            X = ReadNumbers(item, "x", dates),
            Sizes = ReadNumbers(item, "sizes", dates),
            Low = ReadNumbers(item, "low", dates),
            High = ReadNumbers(item, "high", dates),
            Open = ReadNumbers(item, "open", dates),
            ErrorPlus = ReadNumbers(item, "errorPlus", dates),
            ErrorMinus = ReadNumbers(item, "errorMinus", dates),
        };
    }

    // x, low and high may be dates (yyyy-MM-dd); the members that held one are noted in 'dates'.
    private List<double>? ReadNumbers(object? item, string member, HashSet<string> dates)
    {
        var value = TemplateValues.Member(item, member, out var found);
        if (!found || value is null) return null;
        return Items(value, member + " of a series").Select(v =>
        {
            // Only x, low and high accept dates; a matching date becomes its DayNumber, the count
            // of days since 0001-01-01, so 0001-01-02 gives 1. Other text in any member falls
            // through to ChartNumber.
            if (v is string text && member is "x" or "low" or "high"
                && DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                // The set only records the member name, so one date entry marks the whole member;
                // repeated adds are ignored by the HashSet.
                dates.Add(member);
                return date.DayNumber;
            }
            return ChartNumber(v);
        }).ToList();
    }

    private double ChartNumber(object? value)
    {
        // A null entry becomes NaN instead of failing.
        if (value is null) return double.NaN;
        if (!TemplateValues.TryNumber(value, out var number))
            throw new FormatException($"'{TemplateValues.Text(value, _state.Culture)}' in the values of a chart series is not a number.");
        return number;
    }

    private List<BoxStatistics?>? ReadBoxes(object? item)
    {
        var boxes = TemplateValues.Member(item, "boxes", out var found);
        if (!found || boxes is null) return null;
        return Items(boxes, "boxes of a series").Select(ReadBox).ToList();
    }

    private BoxStatistics? ReadBox(object? box)
    {
        if (box is null) return null;
        // Strings are ruled out first so that only a genuine list is read as raw values for
        // BoxStatistics.FromValues to summarise; anything else must be an object with the five
        // named numbers.
        if (box is not string && TemplateValues.Items(box) is { } values)
            return BoxStatistics.FromValues(values.Select(v => Finite(ChartNumber(v), "a value of a box")));
        var statistics = new BoxStatistics(BoxNumber(box, "min"), BoxNumber(box, "q1"), BoxNumber(box, "median"),
            BoxNumber(box, "q3"), BoxNumber(box, "max"));
        // Each comparison is negated so that a NaN anywhere also fails, since every comparison
        // with NaN is false; min 1, q1 3, median 2 fails at q1 <= median.
        if (!(statistics.Min <= statistics.Q1) || !(statistics.Q1 <= statistics.Median)
            || !(statistics.Median <= statistics.Q3) || !(statistics.Q3 <= statistics.Max))
            throw new FormatException("the numbers of a box rise from min over q1, median and q3 to max.");
        return statistics;
    }

    private double BoxNumber(object box, string member)
    {
        var value = TemplateValues.Member(box, member, out var found);
        // A member that is present but null counts as missing.
        if (!found || value is null)
            throw new FormatException("a box is a list of values or an object with min, q1, median, q3 and max; " +
                member + " is missing.");
        return Finite(ChartNumber(value), member + " of a box");
    }

    private ChartNode ReadChartNode(object? item, int depth)
    {
        // Checked before anything is read, so a node one level past MaxDepth throws and the
        // recursion below stays bounded.
        if (depth > _state.Options.Limits.MaxDepth)
            throw new FormatException($"the chart nodes are nested more than {_state.Options.Limits.MaxDepth} " +
                "levels deep (TemplateLimits.MaxDepth).");
        var rawName = TemplateValues.Member(item, "name", out var hasName);
        if (!hasName || rawName is null)
            throw new FormatException("a chart node is an object with name and value, or name and children.");
        var name = TemplateValues.Text(rawName, _state.Culture);
        var children = TemplateValues.Member(item, "children", out var hasChildren);
        // Children take precedence: a node with both children and value is read as a branch and
        // its value is ignored, while a null children member falls through to the value.
        if (hasChildren && children is not null)
            return new ChartNode(name,
                Items(children, "children of a chart node").Select(n => ReadChartNode(n, depth + 1)).ToList(), null);
        var value = TemplateValues.Member(item, "value", out var hasValue);
        // A value member that exists but is null gets its own message naming the node.
        if (hasValue)
        {
            if (value is not null)
                return new ChartNode(name, Finite(ChartNumber(value), "the value of a chart node"), null);
            throw new FormatException($"the value of the chart node '{name}' is missing.");
        }
        throw new FormatException($"the chart node '{name}' has neither a value nor children.");
    }

    private ChartLink ReadChartLink(object? item)
    {
        var from = TemplateValues.Member(item, "from", out var hasFrom);
        var to = TemplateValues.Member(item, "to", out var hasTo);
        var value = TemplateValues.Member(item, "value", out var hasValue);
        // A missing or null end is reported generically; a null value is checked separately so its
        // message can name both ends.
        if (!hasFrom || !hasTo || !hasValue || from is null || to is null)
            throw new FormatException("a chart link is an object with from, to and value.");
        if (value is null)
            throw new FormatException($"the value of the chart link from '{TemplateValues.Text(from, _state.Culture)}' " +
                $"to '{TemplateValues.Text(to, _state.Culture)}' is missing.");
        return new ChartLink(TemplateValues.Text(from, _state.Culture), TemplateValues.Text(to, _state.Culture),
            Finite(ChartNumber(value), "the value of a chart link"));
    }
}
