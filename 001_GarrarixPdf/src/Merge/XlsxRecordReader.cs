using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Garrarix.Pdf.Merge;

/// <summary>Reads one sheet of an XLSX workbook as records.</summary>
/// <remarks>
/// An XLSX workbook is a ZIP of XML parts (ECMA-376 Part 1 §18). The reader takes the worksheet as
/// the workbook names it: the first sheet, or the sheet whose <c>name</c> attribute is <c>--sheet</c>.
/// A cell holds one value and a value converts to text in one way, whatever the cell holds:
/// a shared string is its text, a number or a Boolean is its written form, an inline string is its
/// text, a number in a date format is converted as a date when dates are read. A row whose
/// cells are all empty has no record. Streams its file; the shared-string table is held in full, as it
/// sits before the sheets in the part.
/// </remarks>
internal static class XlsxRecordReader
{
    /// <summary>The most columns a worksheet holds (ECMA-376 Part 1 §18.3.1.13), 16,384, column <c>XFD</c>.</summary>
    internal const int MaxColumns = 16384;

    /// <summary>The most characters a cell holds (ECMA-376 Part 1 §18.18.67 <c>ST_Xstring</c>); longer text is corrupt.</summary>
    internal const int MaxCellCharacters = 32767;

    /// <summary>The most items the shared-string table holds; a real one holds thousands.</summary>
    internal const int MaxSharedStrings = 4_000_000;

    /// <summary>
    /// The most characters the shared-string table holds in all; a real one is at most a few megabytes.
    /// It is held in full, as it sits before the sheets, so a document of short strings repeated
    /// in tens of thousands of items would hold them all at once.
    /// </summary>
    internal const long MaxSharedStringCharacters = 67_108_864L;

    /// <summary>No small part (the workbook, its relationships, its styles) is larger than this.</summary>
    private const long MaxSmallPartCharacters = 16L * 1024 * 1024;

    /// <summary>The shared-string table lies under one limit; a real one is at most a few megabytes.</summary>
    private const long MaxSharedStringPartCharacters = 512L * 1024 * 1024;

    /// <summary>
    /// No sheet part is larger than this. A sheet holds a million rows of at most 32,767 characters each
    /// and its inline strings, so it may exceed the shared-string limit; a real one is at most
    /// a few megabytes.
    /// </summary>
    private const long MaxSheetPartCharacters = 4_294_967_296L;

    private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PackageRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// The reader for the small parts: the workbook, its relationships and its styles, each under one limit.
    /// Namespaces are kept, so the rules tell a <c>t</c> or a <c>v</c> of the spreadsheet namespace from
    /// one of another namespace.
    /// </summary>
    private static readonly XmlReaderSettings SmallPart = Settings(MaxSmallPartCharacters);

    /// <summary>The reader for the shared-string table, which lies under its own limit.</summary>
    private static readonly XmlReaderSettings SharedStringPart = Settings(MaxSharedStringPartCharacters);

    /// <summary>The reader for a sheet: it lies under its own, larger limit (above).</summary>
    private static readonly XmlReaderSettings SheetPart = Settings(MaxSheetPartCharacters);

    /// <summary>Reads the rows of the sheet as records; the first row names the fields unless the options give a header.</summary>
    public static IEnumerable<MergeRecord> Read(Stream stream, MergeXlsxOptions options)
    {
        // Read is an iterator, so nothing here runs, and no error is thrown, until the first
        // record is asked for. The caller keeps the stream. The archive is disposed when the
        // enumeration ends or its enumerator is disposed.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var (sheetPath, stylesPath, date1904) = Workbook(zip, options.Sheet);
        // The shared-string table is read in full before any row, since a cell of type s holds
        // only an index into it.
        var strings = SharedStrings(zip);
        var dates = options.ReadDates ? Dates(zip, stylesPath, date1904) : XlsxDates.None;
        var entry = zip.GetEntry(sheetPath) ?? throw new InvalidDataException(
            $"The workbook names the sheet part '{sheetPath}', but the file has no such part.");
        // The header is copied, so the names stay as they are if the options' list changes
        // afterwards.
        string[]? column = options.Header is { } names ? [.. names] : null;
        var index = 0;
        foreach (var cells in Rows(entry, strings, dates))
        {
            if (column is null)
            {
                // Header names are trimmed. A blank name, or a gap, takes its 1-based position, so
                // a blank third cell becomes column3. Duplicate names are kept as they are.
                column = [.. cells.Select(static (cell, at) =>
                    string.IsNullOrWhiteSpace(cell) ? $"column{at + 1}" : cell.Trim())];
                // The header row gives no record and does not count toward the record index.
                continue;
            }
            // Only null or empty cells count as empty, so a cell holding only spaces keeps the
            // row. The header row never reaches this test, even when empty.
            if (cells.All(string.IsNullOrEmpty))
            {
                continue;
            }
            var fields = new List<KeyValuePair<string, object?>>(Math.Max(column.Length, cells.Count));
            // The record is as wide as the longer of header and row. With three names and five
            // cells, the last two fields are column4 and column5. With five names and three cells,
            // the last two values are null.
            for (var at = 0; at < Math.Max(column.Length, cells.Count); at++)
            {
                fields.Add(new KeyValuePair<string, object?>(
                    at < column.Length ? column[at] : $"column{at + 1}",
                    at < cells.Count ? cells[at] : null));
            }
            // The index counts records from 1, and skipped empty rows do not advance it.
            yield return new MergeRecord(fields, ++index);
        }
    }

    /// <summary>The column index a cell reference names, from zero (<c>A</c> → 0, <c>AA</c> → 26), at most <see cref="MaxColumns"/>.</summary>
    internal static int Column(ReadOnlySpan<char> reference)
    {
        var value = 0;
        var letters = 0;
        foreach (var c in reference)
        {
            int digit;
            if (c is >= 'A' and <= 'Z')
            {
                digit = c - 'A' + 1;
            }
            else if (c is >= 'a' and <= 'z')
            {
                digit = c - 'a' + 1;
            }
            else
            {
                // Reading stops at the first non-letter, so the row digits of B12 are ignored and
                // B gives 2, index 1.
                break;
            }
            // More than three letters always lie past column XFD.
            if (++letters > 3)
            {
                throw PastLastColumn(reference);
            }
            // Columns count in bijective base 26. AA is 1 × 26 + 1 = 27, index 26. XFD is 24 × 676
            // + 6 × 26 + 4 = 16,384, index 16,383, the last column.
            value = (value * 26) + digit;
        }
        if (value > MaxColumns)
        {
            throw PastLastColumn(reference);
        }
        // A reference with no leading letter gives value 0 and so -1, which AddCell takes as no
        // column.
        return value - 1;
    }

    /// <summary>The error for a cell reference that lies past column <c>XFD</c>, the last column a sheet holds.</summary>
    private static InvalidDataException PastLastColumn(ReadOnlySpan<char> reference)
    {
        // A corrupt reference may be any length, so only its start is shown.
        const int Capped = 20;
        var shown = reference.Length <= Capped ? reference.ToString() : $"{reference[..Capped]}…";
        return new InvalidDataException($"The cell reference '{shown}' lies past column XFD, the last column of a sheet.");
    }

    /// <summary>The reader settings for the workbook's XML parts.</summary>
    /// <remarks>
    /// The namespaces are kept (the default), so the rules tell a <c>t</c> or a <c>v</c> of the
    /// spreadsheet namespace from one of another namespace.
    /// DTD processing is prohibited and no resolver is set, so no entity is declared and no external
    /// resource is read or fetched (CWE-611, CWE-776). Comments are skipped, and each part is bounded
    /// by its own character limit.
    /// </remarks>
    private static XmlReaderSettings Settings(long maxCharacters) => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreWhitespace = false,
        IgnoreComments = true,
        CloseInput = true,
        MaxCharactersInDocument = maxCharacters,
        MaxCharactersFromEntities = 1_024,
    };

    /// <summary>The error for an XML part that is not well-formed or exceeds its character limit.</summary>
    private static InvalidDataException Malformed(string part, Exception ex) =>
        new($"The XLSX part '{part}' is not well-formed or exceeds its size limit: {ex.Message}", ex);

    /// <summary>The workbook's worksheet and its styles parts, and whether it counts dates from 1904 (ECMA-376 Part 1 §18.2.28).</summary>
    private static (string Path, string? Styles, bool Date1904) Workbook(ZipArchive zip, string? name)
    {
        var book = zip.GetEntry("xl/workbook.xml")
            ?? throw new InvalidDataException("The file is not an XLSX workbook: it has no xl/workbook.xml.");
        string? relationship = null;
        var date1904 = false;
        var sheets = new List<string>();
        try
        {
            using var reader = XmlReader.Create(book.Open(), SmallPart);
            while (reader.Read())
            {
                if (reader is not { NodeType: XmlNodeType.Element, NamespaceURI: MainNs })
                {
                    continue;
                }
                if (reader.LocalName == "workbookPr")
                {
                    date1904 = XlsxDates.IsOn(reader.GetAttribute("date1904"));
                }
                else if (reader.LocalName == "sheet")
                {
                    var title = reader.GetAttribute("name") ?? string.Empty;
                    sheets.Add(title);
                    // The ??= keeps the first sheet that matches. Names are compared without case,
                    // and with no name given the first sheet that has an id is taken.
                    relationship ??= (name is null || string.Equals(title, name, StringComparison.OrdinalIgnoreCase))
                        ? reader.GetAttribute("id", RelNs)
                        : null;
                }
            }
        }
        catch (Exception ex) when (MalformedXml.Is(ex))
        {
            throw Malformed(book.FullName, ex);
        }
        if (relationship is null)
        {
            // With no name, the file is at fault. With a name, the argument is, and the sheets
            // read are listed so the caller can pick one.
            throw name is null
                ? (Exception)new InvalidDataException("The workbook has no sheets.")
                : new ArgumentException($"The workbook has no sheet named '{name}'. Sheets: {string.Join(", ", sheets)}.", nameof(name));
        }
        var map = zip.GetEntry("xl/_rels/workbook.xml.rels")
            ?? throw new InvalidDataException("The workbook has no relationships part (xl/_rels/workbook.xml.rels).");
        string? path = null;
        string? styles = null;
        try
        {
            using var reader = XmlReader.Create(map.Open(), SmallPart);
            while (reader.Read())
            {
                if (reader is not { NodeType: XmlNodeType.Element, LocalName: "Relationship", NamespaceURI: PackageRelNs })
                {
                    continue;
                }
                if (path is null && reader.GetAttribute("Id") == relationship)
                {
                    path = PartPath(reader.GetAttribute("Target"));
                }
                else if (styles is null && (reader.GetAttribute("Type") ?? string.Empty).EndsWith("/styles", StringComparison.Ordinal))
                {
                    styles = PartPath(reader.GetAttribute("Target"));
                }
            }
        }
        catch (Exception ex) when (MalformedXml.Is(ex))
        {
            throw Malformed(map.FullName, ex);
        }
        return path is not null
            ? (path, styles, date1904)
            : throw new InvalidDataException($"The workbook relationship '{relationship}' of the sheet is missing.");
    }

    /// <summary>A relationship's target as a part's name in the package, <c>xl/</c> joined to a relative target.</summary>
    private static string PartPath(string? target)
    {
        var path = (target ?? string.Empty).Replace('\\', '/');
        // A target that starts with '/' is absolute in the package; any other is relative to xl/.
        return path.StartsWith('/') ? path[1..] : "xl/" + path;
    }

    /// <summary>The cell formats of the styles part, for when a date is read as a date; none, when the file has no styles part.</summary>
    private static XlsxDates Dates(ZipArchive zip, string? stylesPath, bool date1904)
    {
        // When the relationships name no styles part, the usual part name is tried.
        var entry = zip.GetEntry(stylesPath ?? "xl/styles.xml");
        if (entry is null)
        {
            return XlsxDates.None;
        }
        try
        {
            return new XlsxDates(XlsxDates.ReadStyles(entry, SmallPart, MainNs), date1904);
        }
        catch (Exception ex) when (MalformedXml.Is(ex))
        {
            throw Malformed(entry.FullName, ex);
        }
    }

    /// <summary>The workbook's shared-string table, in order; empty when the file has none (ECMA-376 Part 1 §18.4.9).</summary>
    private static List<string> SharedStrings(ZipArchive zip)
    {
        var strings = new List<string>();
        // The table is found by its usual part name, not through the workbook's relationships.
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
        {
            return strings;
        }
        var total = 0L;
        var buffer = new char[4096];
        try
        {
            using var reader = XmlReader.Create(entry.Open(), SharedStringPart);
            while (reader.Read())
            {
                if (reader is not { NodeType: XmlNodeType.Element, LocalName: "si", NamespaceURI: MainNs })
                {
                    continue;
                }
                // This is checked before the item is read, so the count never passes the limit.
                if (strings.Count >= MaxSharedStrings)
                {
                    throw new InvalidDataException($"The shared-string table has more than {MaxSharedStrings} items.");
                }
                var text = StringItem(reader, buffer);
                // The total counts only the text kept, after phonetic runs are left out.
                total += text.Length;
                if (total > MaxSharedStringCharacters)
                {
                    throw new InvalidDataException($"The shared-string table holds more than {MaxSharedStringCharacters} characters.");
                }
                strings.Add(text);
            }
        }
        catch (Exception ex) when (MalformedXml.Is(ex))
        {
            throw Malformed(entry.FullName, ex);
        }
        return strings;
    }

    /// <summary>A shared-string item's text, its phonetic runs left out and its runs joined (ECMA-376 Part 1 §18.4.6).</summary>
    /// <remarks>An item is its runs' text values and, when phonetic guides are shown, its phonetic runs <c>rPh</c>, which are skipped.</remarks>
    private static string StringItem(XmlReader reader, char[] buffer)
    {
        // An empty item still adds an entry, so the table's indexes stay aligned with the items in
        // the part.
        if (reader.IsEmptyElement)
        {
            return string.Empty;
        }
        var depth = reader.Depth;
        var text = new System.Text.StringBuilder();
        reader.Read();
        while (!reader.EOF && (reader.NodeType != XmlNodeType.EndElement || reader.Depth != depth))
        {
            if (reader is { NodeType: XmlNodeType.Element, LocalName: "rPh" })
            {
                reader.Skip();
            }
            else if (reader is { NodeType: XmlNodeType.Element, LocalName: "t" })
            {
                // Every run appends to the same builder, so MaxCellCharacters bounds the whole
                // item, not each run.
                ReadText(reader, text, buffer);
            }
            else
            {
                reader.Read();
            }
        }
        return text.ToString();
    }

    /// <summary>The text an element holds, advancing the reader past the element.</summary>
    /// <remarks>
    /// Only the text, CDATA and whitespace nodes are read; a child element is skipped whole, and
    /// <see cref="MaxCellCharacters"/> bounds the total text before it grows too far.
    /// </remarks>
    private static void ReadText(XmlReader reader, StringBuilder text, char[] buffer)
    {
        if (reader.IsEmptyElement)
        {
            // An empty element has no text and no end element, so one Read steps past it.
            reader.Read();
            return;
        }
        var depth = reader.Depth;
        reader.Read();
        while (!reader.EOF && (reader.NodeType != XmlNodeType.EndElement || reader.Depth != depth))
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace:
                    {
                        // The value is read in chunks, so an overlong text is caught before it is held whole.
                        int got;
                        while ((got = reader.ReadValueChunk(buffer, 0, buffer.Length)) > 0)
                        {
                            // This is checked before the chunk is appended, so the text never
                            // passes the limit, even for a moment.
                            if (text.Length + got > MaxCellCharacters)
                            {
                                throw new InvalidDataException($"A cell text is longer than {MaxCellCharacters} characters, the most a spreadsheet cell holds.");
                            }
                            text.Append(buffer, 0, got);
                        }
                        reader.Read();
                        break;
                    }
                case XmlNodeType.Element:
                    // A child of a text element other than its text is stepped past, with its own children.
                    reader.Skip();
                    break;
                default:
                    reader.Read();
                    break;
            }
        }
        // Unlike StringItem, this leaves the reader past the element's end, so the caller reads on
        // from the next node.
        reader.Read();
    }

    /// <summary>The cell values of the sheet's rows from the first, empty cells held as null (ECMA-376 Part 1 §18.3.1.73).</summary>
    /// <remarks>
    /// A row is a vector of cells <c>c</c>, each with the column the <c>r</c> attribute names (ECMA-376 Part 1 §18.3.1.4), a type <c>t</c>,
    /// a style <c>s</c>, and its value in a <c>v</c> element that holds the value's text, or in an inline string, the type <c>inlineStr</c>,
    /// with an <c>is</c> element (§18.3.1.53). A cell left empty has no element (§18.3.1.4); a row ends where a <c>row</c> ends.
    /// </remarks>
    private static IEnumerable<List<string?>> Rows(ZipArchiveEntry entry, List<string> strings, XlsxDates dates)
    {
        using var reader = XmlReader.Create(entry.Open(), SheetPart);
        var buffer = new char[4096];
        for (List<string?>? row; (row = NextRow(reader, strings, dates, buffer, entry.FullName)) is not null;)
        {
            yield return row;
        }
    }

    /// <summary>The next row of the sheet's cells, with its empty cells held as null, or null when the sheet has no more rows.</summary>
    private static List<string?>? NextRow(XmlReader reader, List<string> strings, XlsxDates dates, char[] buffer, string part)
    {
        try
        {
            List<string?>? row = null;
            while (reader.Read())
            {
                // This test holds for end elements too, so a row closes only on an end element of
                // the spreadsheet namespace.
                if (reader.NamespaceURI != MainNs)
                {
                    continue;
                }
                // The r attribute of a row is not read, so a row missing from the part gives no
                // record, not an empty one.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "row")
                {
                    row = [];
                    // An empty row element has no end element, so the row ends here as an empty
                    // list. As the first row, it gives an empty header.
                    if (reader.IsEmptyElement)
                    {
                        break;
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "row" && row is not null)
                {
                    break;
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "c" && row is not null)
                {
                    AddCell(row, reader, strings, dates, buffer);
                }
            }
            return row;
        }
        catch (Exception ex) when (MalformedXml.Is(ex))
        {
            throw Malformed(part, ex);
        }
    }

    /// <summary>Places a cell's value at its column, the empty cells skipped by the column its reference names (§18.3.1.4).</summary>
    private static void AddCell(List<string?> row, XmlReader reader, List<string> strings, XlsxDates dates, char[] buffer)
    {
        var reference = reader.GetAttribute("r");
        var column = reference is not null ? XlsxRecordReader.Column(reference.AsSpan()) : -1;
        // A cell without a reference, or whose reference names no column, is put next in the row.
        if (column < 0)
        {
            column = row.Count;
        }
        if (column >= MaxColumns)
        {
            throw new InvalidDataException($"A row has more than {MaxColumns} cells, the most a sheet holds.");
        }
        var value = Cell(reader, strings, dates, buffer);
        while (row.Count < column)
        {
            row.Add(null);
        }
        // A cell whose column is already filled replaces the value there. Cells A1 and C1 give [a,
        // null, c].
        if (column < row.Count)
        {
            row[column] = value;
        }
        else
        {
            row.Add(value);
        }
    }

    /// <summary>A cell element's value, read to its end and converted to text.</summary>
    private static string? Cell(XmlReader reader, List<string> strings, XlsxDates dates, char[] buffer)
    {
        // The attributes are read while the reader is still on the c element, before it moves into
        // the children.
        var type = reader.GetAttribute("t");
        var style = reader.GetAttribute("s");
        // An empty c element has no value and gives null, yet AddCell still places it at its
        // column.
        if (reader.IsEmptyElement)
        {
            return null;
        }
        var depth = reader.Depth;
        // The value as the part writes it, before it is converted to text by its type (ECMA-376 Part 1 §18.18.11 <c>ST_CellType</c>).
        string? value = null;
        reader.Read();
        while (!reader.EOF && (reader.NodeType != XmlNodeType.EndElement || reader.Depth != depth))
        {
            // Where a cell holds more than one v or is, the last one read gives its value.
            if (reader is { NodeType: XmlNodeType.Element, LocalName: "v" })
            {
                var text = new StringBuilder();
                ReadText(reader, text, buffer);
                value = text.ToString();
            }
            else if (reader is { NodeType: XmlNodeType.Element, LocalName: "is" })
            {
                // StringItem stops on the end of the is element, so one more Read steps past it.
                value = StringItem(reader, buffer);
                reader.Read();
            }
            else if (reader is { NodeType: XmlNodeType.Element } && !reader.IsEmptyElement)
            {
                reader.Skip();
            }
            else
            {
                reader.Read();
            }
        }
        // An s value that is not a whole number within the table gives null. A b value other than
        // 1 or 0 is kept as written. A number, with type n or no type, goes to the date converter
        // with its style. Other types, such as str or e, keep their written text.
        return type switch
        {
            "s" => int.TryParse(value, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var index) && index >= 0 && index < strings.Count
                ? strings[index] : null,
            "b" => value switch { "1" => "true", "0" => "false", _ => value },
            "n" or null => dates.Convert(value, style),
            _ => value,
        };
    }
}
