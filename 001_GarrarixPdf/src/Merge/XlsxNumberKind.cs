namespace Garrarix.Pdf.Merge;

/// <summary>
/// What a cell style's number format makes of a stored number.
/// </summary>
internal enum XlsxNumberKind
{
    /// <summary>
    /// A plain number, read as stored.
    /// </summary>
    Number,

    /// <summary>
    /// A date without a time.
    /// </summary>
    Date,

    /// <summary>
    /// A date with a time.
    /// </summary>
    DateTime,

    /// <summary>
    /// A time of day.
    /// </summary>
    Time,

    /// <summary>
    /// An elapsed time, whose hours run past twenty-four.
    /// </summary>
    Elapsed,
}
