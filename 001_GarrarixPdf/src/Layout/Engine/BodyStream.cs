namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The body of an asynchronous table as one part of it at a time, placed on the grid of a whole body. The layout
/// never keeps the rows of an asynchronous table for a whole pass: it asks for the next part, lays it out on whatever
/// part of the page the flow has for it and lets go of it, and the next part is only made then. Strict streaming
/// keeps only the table descriptions, the columns and the driver: a whole pass only ever holds one part of its rows,
/// for any number of them.
/// </summary>
sealed class BodyStream(RowFeed feed, Track[] tracks, int columns, string path)
{
    /// <summary>The number of rows of a part.</summary>
    public const int PartRows = 256;

    private int _offset;
    private bool _started;

    /// <summary>The feed of the rows.</summary>
    public RowFeed Feed { get; } = feed;

    /// <summary>Whether the feed has ended.</summary>
    public bool Finished { get; private set; }

    /// <summary>The most rows any part of the feed had.</summary>
    public int MostRows { get; private set; }

    /// <summary>
    /// Takes the next part of the body: up to <see cref="PartRows"/> rows from the feed, checked and put on the grid,
    /// numbered after the rows of the parts before it. Null once the feed has no rows left.
    /// </summary>
    public TablePart? Next()
    {
        if (Finished)
            return null;
        // The first part starts the feed, which first reads the feeds laid out before it to their end.
        if (!_started)
        {
            Feed.Begin(path);
            _started = true;
        }
        var rows = new List<RowSpec>(PartRows);
        while (rows.Count < PartRows && Feed.TryTakeRow(out var row))
        {
            Check(row, _offset + rows.Count + 1);
            rows.Add(row);
        }
        if (rows.Count < PartRows)
            Finished = true;
        if (rows.Count == 0)
            return null;
        MostRows = Math.Max(MostRows, rows.Count);
        var part = PreparedTable.Place(rows, columns, "body", path, _offset);
        _offset += rows.Count;
        return part;
    }

    /// <summary>
    /// Checks that no cell of a row holds content that needs the finished page list, or content that is numbered and
    /// listed before the layout from all the rows (notes, index terms, headings, captions and lists): a part only has
    /// its own rows.
    /// </summary>
    private void Check(RowSpec row, int number)
    {
        // Every cell of the row is checked, and the first one that fails ends the check with an
        // exception.
        foreach (var cell in row.Cells)
        {
            // The page-list check comes first, so a cell holding both kinds of content is reported
            // for this one.
            var blocker = LayoutStreaming.Scan(cell.Content);
            if (blocker != null)
                throw new InvalidOperationException(
                    $"The document cannot be laid out in one pass for streaming (StrictStreaming): {blocker} in row {number} of an asynchronous table needs the finished page list. "
                    + "Leave it out, or turn strict streaming off to lay the document out in several passes. Element: " + path + ".");
            // Only these kinds of structure are refused; any other structure content in a cell
            // passes.
            var found = StructureCheck.Find(cell.Content)
                      & (StructureContent.Footnotes | StructureContent.Endnotes | StructureContent.IndexTerms | StructureContent.Headings
                       | StructureContent.Captions | StructureContent.Lists | StructureContent.EndnoteLists);
            if (found != 0)
                throw Error($"row {number} holds {StructureCheck.Describe(found)}, which are numbered and listed before the layout, from all rows");
        }
    }

    /// <summary>
    /// One message for every row refusal, so each reason is set in the same sentence.
    /// </summary>
    private InvalidOperationException Error(string reason) => new(
        $"The rows of this asynchronous table cannot be laid out as they come, because {reason}. Under StrictStreaming an untagged document lays out the rows of an "
        + "asynchronous table one part at a time and lets go of them. Change the rows, or stream without StrictStreaming to keep them. Element: " + path + ".");
}
