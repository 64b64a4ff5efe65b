namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The rows of a table that are read from an asynchronous source before the layout takes them.</summary>
internal interface IPendingRows
{
    /// <summary>Reads every row into memory.</summary>
    Task Load(CancellationToken cancellationToken);

    /// <summary>Opens a feed that hands the rows to the layout while they are read, after the feed <paramref name="after"/>.</summary>
    RowFeed Open(int capacity, RowFeed? after, bool release, CancellationToken cancellationToken);
}
