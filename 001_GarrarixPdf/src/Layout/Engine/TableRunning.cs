using System.Globalization;
using System.Linq;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// One built-in running figure of a <see cref="TableSpec"/>: a cell's own number in a
/// column, or the caller's number for every item.
/// </summary>
/// <param name="selector">Non-null for the caller's, null for a cell's own number.</param>
/// <param name="column">From 1, for a cell's own number.</param>
internal sealed class RunningSpec(string name, int column, IFormatProvider? culture, Func<object?, decimal?>? selector)
{
    public string Name { get; } = name;

    public int Column { get; } = column;

    public IFormatProvider? Culture { get; } = culture;

    public Func<object?, decimal?>? Selector { get; } = selector;
}

/// <summary>
/// The running values of a <see cref="TableSpec"/> for one draw: the totals over the
/// body, extended as the rows are put down, and the point each field is written at.
/// </summary>
/// <remarks>
/// <para>
/// The table lays rows out in a separate loop and then draws them, so the value at a
/// defined point is known only once that point has gone by. A <see cref="FieldSpec"/>
/// declares its own value, and the table's own column is a request for a figure the
/// table has; the fields are filled in after the whole body is known, and the collection
/// is what turns those into written characters. The reservation, and the class, are
/// there already in the first pass: the text stays where the fields are, and the same
/// length.
/// </para>
/// </remarks>
internal sealed class TableRunning
{
    /// <summary>
    /// The table being drawn on this thread: inside <see cref="TableWriter"/>'s loop,
    /// <see cref="Show"/> returns the figure; outside it, the class's reservation.
    /// </summary>
    [ThreadStatic]
    private static (TableRunning Table, int Rows)? _current;

    private readonly IReadOnlyList<RunningSpec> _running;
    /// <summary>
    /// Per name, index n of both lists holds the total and the count once n body rows are counted
    /// in; the two lists always grow together.
    /// </summary>
    private readonly Dictionary<string, (List<decimal> Value, List<int> Count)> _values = new(StringComparer.Ordinal);

    private TableRunning(IReadOnlyList<RunningSpec> running)
    {
        _running = running;
    }

    /// <summary>
    /// The running values of a draw, with the first body rows already counted in;
    /// <see cref="Extend"/> counts each of a break's chunks in too, as it is put down.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Null for a table with nothing to fill in. Otherwise each value starts at 0 and
    /// each count at 0, and the body as it already stands is counted in; a draw
    /// continuing a broken-across run draws only its rest, so a running total there runs
    /// from that, not the whole run's: within each page, as the spec says.
    /// </para>
    /// </remarks>
    public static TableRunning? For(TableSpec spec, PreparedTable table)
    {
        if (spec.Running.Count == 0)
            return null;

        var running = new TableRunning(spec.Running);
        foreach (var one in spec.Running)
            running._values[one.Name] = ([0m], [0]); // One from the start: the row of 0 the spec counts in.

        running.Extend(table.Body);
        return running;
    }

    /// <summary>
    /// Counts the rows of <paramref name="body"/> in: adds each row's running total and
    /// non-empty count; throws for a running total overflowing <see cref="decimal"/>,
    /// naming the value and the row.
    /// </summary>
    public void Extend(TablePart body)
    {
        foreach (var running in _running)
        {
            var (values, counts) = _values[running.Name];
            for (var row = 0; row < body.RowCount; row++)
            {
                var amount = Amount(running, body, row);
                try
                {
                    // Decimal addition is always checked, so an overflow throws instead of
                    // wrapping; it is rethrown with the value's name and its 1-based row, offset
                    // by RowOffset.
                    values.Add(values[^1] + (amount ?? 0));
                }
                catch (OverflowException overflow)
                {
                    throw new InvalidOperationException(
                        $"The running value '{running.Name}' grows beyond the decimal range " +
                        $"at body row {body.RowOffset + row + 1}.", overflow);
                }

                // A row counts only when it has a figure: zero counts, a missing or unparsable
                // figure does not.
                counts.Add(counts[^1] + (amount is null ? 0 : 1));
            }
        }
    }

    /// <summary>
    /// The figure one body row gives, for a running value: the caller's for each of its
    /// items, or one the row's own cell of this running's column has as its whole text,
    /// nothing at all for a row with no item (a repeated head or foot), or no cell whose
    /// column range covers this running's column. It must be a decimal number, written
    /// the way the table's culture writes it; the first cell covering the column counts.
    ///
    /// A cell of an earlier row does not continue into a later one: the running figure
    /// of a row with no cell of its own here says nothing, not the previous one's.
    /// </summary>
    private static decimal? Amount(RunningSpec running, TablePart body, int row)
    {
        if (running.Selector is { } selected)
        {
            var item = body.Rows[row];
            // A row without an item gives nothing, even if the selector would accept a default
            // value.
            return item is { HasItem: true } ? selected(item.Item) : null;
        }

        // Running columns count from 1, while placed cells count from 0.
        var column = running.Column - 1;
        // A row's cells run from its own start to the next row's start, so CellStart holds one
        // entry more than there are rows.
        for (var index = body.CellStart[row]; index < body.CellStart[row + 1]; index++)
        {
            var placed = body.Cells[index];
            if (column < placed.Column || column >= placed.Column + placed.Span)
                continue;

            var text = string.Concat(
                ((IEnumerable<Node>)placed.Cell.Content)
                    .OfType<TextNode>()
                    .SelectMany(node => node.Spans)
                    .Where(span => span.Field is null)
                    .Select(span => span.Text)).Trim();

            // Parentheses and exponents are not allowed, so "(5)" or "1e3" gives no figure; a null
            // culture parses with the current culture.
            const NumberStyles DecimalNumber = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                                               | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                                               | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
                                               | NumberStyles.AllowCurrencySymbol;

            // Text that does not parse is no figure: the row simply goes uncounted instead of
            // failing the draw.
            return decimal.TryParse(text, DecimalNumber, running.Culture, out var value)
                ? value
                : null;
        }

        return null;
    }

    /// <summary>
    /// Sets the running values of the draw for the body rows <paramref name="rows"/>,
    /// for its first pass, as the draw names it: figures none of its rows has keep
    /// their reservation, exactly like a page number on a page before it is written.
    /// </summary>
    public static Scope Enter(TableRunning? values, int rows)
    {
        var before = _current;
        // Null values clear the current table, so fields show their reservations even inside an
        // outer draw.
        _current = values is null ? null : (values, rows);
        // The Scope puts the previous table back, so nested draws unwind in order.
        return new Scope(before);
    }

    /// <summary>
    /// The text a field writes ahead of its size: the actual figure while a table is
    /// being drawn and has recorded one, otherwise the class's reservation, the same
    /// way a page number looks before its section is written. The format and culture
    /// are the field's own, or the table's: the same format, the same culture.
    /// </summary>
    public static string Show(FieldSpec field, CultureInfo culture)
    {
        // Outside a draw, or for a key the table does not keep, the field shows its reservation,
        // or an empty string when it has none.
        if (_current is not var (values, rows)
            || !values._values.TryGetValue(field.Key, out var pair))
            return field.Reserve ?? string.Empty;

        // Clamped, never thrown: one row before the table holds any, the class's
        // zero-running-total figures of the spec (an empty only for a count of zero).
        var at = Math.Clamp(rows, 0, pair.Value.Count - 1);
        // With values [0, 5, 5, 8], the clamp keeps the index within 0 to 3, so rows 0 shows 0 and
        // rows 10 shows 8.
        var format = field.Culture ?? culture;
        try
        {
            // Before the format is given to the engine at all.
            FormatLimits.Check(field.Format);
            return field.Kind == FieldKind.TableCount
                ? pair.Count[at].ToString(field.Format ?? "G", format)
                : pair.Value[at].ToString(field.Format ?? "G", format);
        }
        catch (FormatException problem)
        {
            // Only a FormatException is wrapped here, with the field's name and format; any other
            // exception passes through unchanged.
            throw new FormatException($"The format '{field.Format}' of the field {field.Name} is not a valid format " +
                                      $"string: {problem.Message}", problem);
        }
    }

    /// <summary>
    /// Restores the table <see cref="Enter"/> of a draw replaced, over the draw's own
    /// pass, so another draw's fields are not counted for a draw that has none.
    /// </summary>
    public readonly struct Scope(
        (TableRunning Table, int Rows)? previous) : IDisposable
    {
        /// <summary>
        /// Disposing twice is harmless, because it only sets the same table back.
        /// </summary>
        public void Dispose()
            => _current = previous;
    }
}
