namespace Garrarix.Pdf.Layout;

/// <summary>
/// Where a page lies in the document, for headers and footers.
/// </summary>
public readonly record struct PageInfo
{
    /// <summary>
    /// A backing field rather than an auto-property, so reading Count can note the watch while the
    /// constructor and init set it without noting.
    /// </summary>
    private readonly int _count;

    /// <summary>Creates the information for a page.</summary>
    public PageInfo(int Number, int Count, PageSize Size, string Master)
    {
        this.Number = Number;
        this.Size = Size;
        this.Master = Master;
        this._count = Count;
    }

    /// <summary>The page number, 1 upwards, in document order.</summary>
    public int Number { get; init; }

    /// <summary>The page size in points.</summary>
    public PageSize Size { get; init; }

    /// <summary>The name of the page master it uses.</summary>
    public string Master { get; init; }

    /// <summary>
    /// The number of pages in the document.
    /// </summary>
    /// <remarks>
    /// Reading it notes to the page-count watch that the count is used.
    /// </remarks>
    public int Count
    {
        get
        {
            // Every read notes, including the ones inside IsLast and Deconstruct.
            Garrarix.Pdf.Layout.Engine.PageCountWatch.Note();
            return _count;
        }
        init => _count = value;
    }

    /// <summary>Whether this is the first page.</summary>
    public bool IsFirst => Number == 1;

    /// <summary>Whether this is the last page.</summary>
    public bool IsLast => Number == Count;

    /// <summary>Whether the number is odd.</summary>
    public bool IsOdd => (Number & 1) == 1;

    /// <summary>Whether the number is even.</summary>
    public bool IsEven => (Number & 1) == 0;

    /// <summary>Deconstructs into the number, the count, the size and the master.</summary>
    public void Deconstruct(out int Number, out int Count, out PageSize Size, out string Master)
    {
        Number = this.Number;
        // Deconstructing always reads Count, so it notes the watch even when the caller discards
        // the count.
        Count = this.Count;
        Size = this.Size;
        Master = this.Master;
    }
}
