using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Options for turning CSV text into a PDF.</summary>
public sealed record PdfCsvOptions
{
    /// <summary>
    /// The separator character; <see langword="null"/> detects one on the
    /// first line.</summary>
    public char? Delimiter { get; init; }

    /// <summary>
    /// Whether the first row is the header (repeated on each page).</summary>
    public bool HasHeader { get; init; } = true;

    /// <summary>
    /// The sheet size (default A4); combined with <see cref="Landscape"/>.</summary>
    public PdfPageSize PageSize { get; init; } = PdfPageSize.A4;

    /// <summary>
    /// Whether the sheet is forced to landscape; <see langword="null"/> decides
    /// by the number of columns (more than 6 fit better across).</summary>
    public bool? Landscape { get; init; }

    /// <summary>
    /// The page margins, in points.</summary>
    public double Margin { get; init; } = 36;

    /// <summary>
    /// The body text size, in points.</summary>
    public double FontSize { get; init; } = 8;

    /// <summary>
    /// An optional title placed above the table.</summary>
    public string? Title { get; init; }

    /// <summary>
    /// Whether the body rows are striped every other row.</summary>
    public bool Zebra { get; init; } = true;

    /// <summary>
    /// Whether the cells of the numeric columns are right-aligned.</summary>
    public bool AlignNumbersRight { get; init; } = true;

    /// <summary>
    /// Whether a <c>page / total</c> number is stamped in the page footer.</summary>
    public bool PageNumbers { get; init; } = true;

    private int _maxColumns = 1000;

    /// <summary>
    /// The safety limit on the number of fields in a row (default
    /// <c>1000</c>, at least 1): a badly formed or malicious CSV file must not
    /// make the table assemble an arbitrary number of tracks. A row wider than
    /// this is an <see cref="InvalidDataException"/>.</summary>
    public int MaxColumns
    {
        get => _maxColumns;
        init
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            _maxColumns = value;
        }
    }
}

/// <summary>
/// Renders CSV data as a PDF.</summary>
public static partial class PdfCsv
{
    /// <summary>
    /// The number format in which a comma is the decimal separator and a
    /// point groups the thousands: <c>2,5</c>/<c>1.234,56</c> are numbers,
    /// not text.</summary>
    private static readonly NumberFormatInfo CommaDecimal = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
    };

    /// <summary>
    /// The candidate separators.</summary>
    private static readonly char[] CandidateDelimiters = [',', ';', '\t', '|'];

    /// <summary>
    /// Lays out a table from some CSV text.</summary>
    /// <param name="csv">The CSV text (what <see cref="Parse"/> accepts).</param>
    /// <param name="options">The options; <see langword="null"/> uses the defaults.</param>
    /// <returns>The document, to then save.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="csv"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A numeric option is invalid.</exception>
    /// <exception cref="InvalidDataException">The data does not fit in the
    /// layout engine (for example, a row too wide).</exception>
    public static PdfDocument ToPdf(string csv, PdfCsvOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(csv);
        options ??= new PdfCsvOptions();
        if (!double.IsFinite(options.Margin) || options.Margin < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options), options.Margin,
                "The margin must be finite and not negative.");
        }

        // Written as !(FontSize > 0) so that NaN, for which every comparison is false, is rejected
        // along with zero and negatives.
        if (!(options.FontSize > 0) || !double.IsFinite(options.FontSize))
        {
            throw new ArgumentOutOfRangeException(
                nameof(options), options.FontSize, "The font size must be positive and finite.");
        }

        IReadOnlyList<string[]> rows = Parse(
            csv, options.Delimiter ?? DetectDelimiter(csv));
        // The widest row sets the column count, and Cells pads shorter rows with empty cells. With
        // no rows at all there is still one column, so the table has a track.
        int columns = rows.Count == 0 ? 1 : rows.Max(r => r.Length);
        // Checked before any layout, so an over-wide row fails here rather than building thousands
        // of tracks.
        if (columns > options.MaxColumns)
        {
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"The CSV data has a row of {columns} fields; at most {options.MaxColumns} columns are laid out (PdfCsvOptions.MaxColumns)."));
        }

        // Seven or more columns switch to landscape unless Landscape is set.
        bool landscape = options.Landscape ?? columns > 6;
        PdfPageSize paper = landscape ? options.PageSize.Landscape() : options.PageSize.Portrait();
        // The header is taken only when asked for and when a row exists, so empty data gives
        // neither a header nor a body.
        string[]? head = options.HasHeader && rows.Count > 0 ? rows[0] : null;
        // The body is materialised once because it is read by IsNumericColumn for every column and
        // again when the rows are added.
        IReadOnlyList<string[]> body = head is null ? rows : rows.Skip(1).ToList();
        return PdfDocument.Open(Pdf.Compose(d =>
        {
            d.Master(m =>
            {
                m.Size(new Garrarix.Pdf.Layout.PageSize(paper.Width, paper.Height))
                    .Margin(options.Margin);
                if (options.PageNumbers)
                {
                    // The page number is one point smaller than the body text but never below 6:
                    // size 8 gives 7, size 5 gives 6.
                    m.Footer(f => f.Dynamic((c, page) => c.Text(
                        string.Create(
                            CultureInfo.InvariantCulture, $"{page.Number} / {page.Count}"),
                        (Length)Math.Max(6, options.FontSize - 1),
                        Garrarix.Pdf.Layout.Align.Right)));
                }
            });
            d.Flow(f =>
            {
                if (!string.IsNullOrWhiteSpace(options.Title))
                {
                    f.Heading(1, options.Title);
                }

                f.Table(t =>
                {
                    // Widths come from all rows, header included, so a long header label widens
                    // its column.
                    t.Columns(Tracks(rows, columns))
                        .RepeatHead()
                        .Padding(3, 2);
                    if (options.Zebra)
                    {
                        t.Zebra(DeviceGray.Of(0.95));
                    }

                    if (options.AlignNumbersRight)
                    {
                        for (int c = 0; c < columns; c++)
                        {
                            // Only body rows are tested, so a text header does not stop a numeric
                            // column from aligning right.
                            if (IsNumericColumn(body, c))
                            {
                                // Align is given c + 1, a one-based column number.
                                t.Align(c + 1, Garrarix.Pdf.Layout.Align.Right);
                            }
                        }
                    }

                    if (head is not null)
                    {
                        t.Head(r => Cells(r, head, columns, options.FontSize));
                    }

                    foreach (string[] row in body)
                    {
                        t.Row(r => Cells(r, row, columns, options.FontSize));
                    }
                });
            });
        }).ToArray());
    }

    /// <summary>
    /// Lays out a table from a CSV file and saves it as a PDF (reading and
    /// writing are asynchronous).</summary>
    /// <param name="input">The CSV file.</param>
    /// <param name="output">The destination PDF file (an existing one is overwritten).</param>
    /// <param name="options">The options; <see langword="null"/> uses the defaults.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>A <see cref="Task"/> that resolves when the file has been saved.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="input"/> or
    /// <paramref name="output"/> is null.</exception>
    /// <exception cref="FileNotFoundException"><paramref name="input"/> does not exist.</exception>
    public static async Task ToPdfAsync(
        string input, string output,
        PdfCsvOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        string csv = await File.ReadAllTextAsync(input, cancellationToken)
            .ConfigureAwait(false);
        // The document is disposed once saving has finished or failed.
        await using PdfDocument pdf = ToPdf(csv, options);
        await pdf.SaveAsync(output, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Parses CSV text into rows of fields (RFC 4180): the fields may be
    /// quoted with <c>"</c> (with <c>""</c> for a literal quotation mark),
    /// separators and line breaks inside quotes are plain text, rows may end
    /// with <c>CR</c>, <c>LF</c> or <c>CRLF</c>, and a final empty row is
    /// ignored. A leading byte-order mark is ignored.</summary>
    /// <param name="csv">The CSV text.</param>
    /// <param name="delimiter">The field separator.</param>
    /// <returns>The rows of fields (rows without data ignored).</returns>
    /// <exception cref="ArgumentNullException"><paramref name="csv"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="delimiter"/> is a
    /// quote or a line break.</exception>
    public static IReadOnlyList<string[]> Parse(string csv, char delimiter = ',')
    {
        ArgumentNullException.ThrowIfNull(csv);
        if (delimiter is '\n' or '\r' or '"')
        {
            throw new ArgumentException(
                "The separator cannot be a quote or a line break.", nameof(delimiter));
        }

        ReadOnlySpan<char> text = csv.AsSpan();
        // A leading byte-order mark is dropped so it does not become part of the first field.
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }

        var rows = new List<string[]>();
        var fields = new List<string>();
        var current = new StringBuilder();
        int i = 0;
        // Set by a separator or a quoted field, so a row of only separators or a lone "" still
        // yields a row while a blank line does not.
        bool any = false;
        while (i <= text.Length)
        {
            // At the end of the text the pending field and row are flushed only if they hold data,
            // so a trailing line break adds no empty row.
            if (i == text.Length)
            {
                if (any || current.Length > 0 || fields.Count > 0)
                {
                    fields.Add(current.ToString());
                    rows.Add(fields.ToArray());
                }

                break;
            }

            char c = text[i];
            // A quote opens a quoted field only at the start of a field; a quote later in a field
            // is kept as plain text.
            if (c == '"' && current.Length == 0)
            {
                i++;
                while (i < text.Length)
                {
                    ReadOnlySpan<char> rest = text[i..];
                    int quote = rest.IndexOf('"');
                    // With no closing quote, the rest of the text, line breaks included, becomes
                    // this one field.
                    if (quote < 0)
                    {
                        current.Append(rest);
                        i = text.Length;
                        break;
                    }

                    current.Append(rest[..quote]);
                    i += quote + 1;
                    // A quote followed by another quote is a literal quote ("" gives "); any other
                    // quote closes the field. Text after the closing quote is appended to the same
                    // field, so "ab"c gives abc.
                    if (i >= text.Length || text[i] != '"')
                    {
                        break;
                    }

                    current.Append('"');
                    i++;
                }

                any = true;
            }
            else if (c == delimiter)
            {
                fields.Add(current.ToString());
                current.Clear();
                any = true;
                i++;
            }
            else if (c is '\n' or '\r')
            {
                // A line with no data adds no row: "a\n\nb" gives two rows, not three.
                if (any || current.Length > 0)
                {
                    fields.Add(current.ToString());
                    rows.Add(fields.ToArray());
                }

                fields.Clear();
                current.Clear();
                any = false;
                // CRLF counts as one break; a lone CR or LF also counts as one.
                i += c == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
            }
            else
            {
                current.Append(c);
                i++;
            }
        }

        return rows;
    }

    /// <summary>
    /// The column tracks: each as wide as its widest field, limited to 40
    /// characters (a long text does not drag the width), minimum 3.</summary>
    internal static string Tracks(IReadOnlyList<string[]> rows, int columns)
    {
        var tracks = new string[columns];
        for (int c = 0; c < columns; c++)
        {
            // Widths are fractions of the table width: a column whose longest field is 12
            // characters gets 12fr, a 100-character field is capped at 40fr, and an empty column
            // gets 3fr.
            int w = 3;
            foreach (string[] row in rows)
            {
                if (c < row.Length)
                {
                    w = Math.Max(w, Math.Min(40, row[c].Length));
                }
            }

            tracks[c] = w.ToString(CultureInfo.InvariantCulture) + "fr";
        }

        return string.Join(' ', tracks);
    }

    /// <summary>
    /// Whether every non-empty field of the column is a number (point or comma
    /// decimal separator, optional group separators; <c>%</c> and currency
    /// symbols tolerated): used to right-align the column.</summary>
    internal static bool IsNumericColumn(IReadOnlyList<string[]> rows, int column)
    {
        // A column whose fields are all empty or missing is not numeric.
        bool any = false;
        foreach (string[] row in rows)
        {
            if (column >= row.Length || string.IsNullOrWhiteSpace(row[column]))
            {
                continue;
            }

            // Surrounding whitespace, then %, €, $, £ and spaces at either end are removed: " 12,5
            // % " is tested as "12,5".
            ReadOnlySpan<char> s = row[column].AsSpan().Trim().Trim("%€$£ ".AsSpan());
            // The invariant format (point decimal) is tried first, then the comma-decimal one.
            // Only whether parsing succeeds matters, so "1.234,56" and "1,234.56" both count as
            // numbers.
            if (!double.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out _)
                && !double.TryParse(s, NumberStyles.Number, CommaDecimal, out _))
            {
                return false;
            }

            any = true;
        }

        return any;
    }

    /// <summary>
    /// Fills a row (header or body) with <paramref name="columns"/> cells, the
    /// missing ones as empty cells.</summary>
    private static void Cells(IRow row, string[] values, int columns, double size)
    {
        for (int c = 0; c < columns; c++)
        {
            // Missing fields and empty strings both become empty cells.
            if (c < values.Length && values[c].Length > 0)
            {
                row.Text(values[c], 1, 1, null, null,
                    null, size);
            }
            else
            {
                row.Empty();
            }
        }
    }
}
