using System.Text;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// A chart kind whose data does not fit the table and description of categories and series, and that writes its own:
/// the text alternative of the chart and the table of its values.
/// </summary>
internal interface IDescribedKind
{
    /// <summary>Appends the description of the chart's data to <paramref name="text"/>.</summary>
    void Describe(Chart chart, ChartTheme theme, StringBuilder text);

    /// <summary>The chart's data as a table: a header row, then a row per item.</summary>
    IReadOnlyList<IReadOnlyList<string>> Table(Chart chart, ChartTheme theme);
}
