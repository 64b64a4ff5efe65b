using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using Garrarix.Pdf;

namespace Garrarix.Pdf.Templates.Conversion;

using XElement = System.Xml.Linq.XElement;

/// <summary>
/// A chart over one data set: the category field, each series name paired with the field it plots,
/// and an optional field that splits series into groups, null when there is none.
/// </summary>
internal sealed record RdlChart(string Key, RdlDataSet DataSet, RdlField Category, IReadOnlyList<(string Series, RdlField Value)> Series, RdlField? SeriesGroup = null);

/// <summary>A matrix over a data set: the distinct row and column keys of each header level,
/// and the fields its cells sum.</summary>
internal sealed class RdlMatrix(string key, RdlDataSet dataSet, int columnLevels, int rowLevels)
{
    public string Key { get; } = key;
    public RdlDataSet DataSet { get; } = dataSet;
    /// <summary>
    /// One set per row level, indexed by level. Ordinal sorting keeps key order independent of
    /// culture and drops exact duplicates. A negative level count throws from Enumerable.Range, and
    /// zero gives an empty list.
    /// </summary>
    public List<SortedSet<string>> RowKeys { get; } = Enumerable.Range(0, rowLevels).Select(_ => new SortedSet<string>(StringComparer.Ordinal)).ToList();
    /// <summary>
    /// Built the same way as RowKeys, with one set per column level.
    /// </summary>
    public List<SortedSet<string>> ColumnKeys { get; } = Enumerable.Range(0, columnLevels).Select(_ => new SortedSet<string>(StringComparer.Ordinal)).ToList();
    /// <summary>
    /// Also ordinal, so each field name appears once, in ordinal order.
    /// </summary>
    public SortedSet<string> SumFields { get; } = new(StringComparer.Ordinal);

    /// <summary>The column count, when one is fixed; null where the columns are simply
    /// the distinct keys.</summary>
    public int? ColumnCount { get; set; }
}

/// <summary>The coordinate a matrix scope reads from: the <see cref="Matrix"/>,
/// its row and column with their levels, the path of sum keys, and whether the
/// scope is a cell.</summary>
internal sealed record RdlMatrixScope(
    RdlMatrix Matrix,
    string? Row,
    int RowLevel,
    string? Column,
    int ColumnLevel,
    string SumPath,
    bool Cell);

/// <summary>
/// One axis member of a matrix.
/// </summary>
/// <param name="Element">The document element of the member.</param>
/// <param name="Key">The member's key field.</param>
/// <param name="Depth">The member's depth.</param>
/// <param name="Level">The member's level.</param>
/// <param name="Children">The member's child members, in document order;
/// empty for a leaf.</param>
internal sealed record RdlAxisMember(XElement Element, RdlField Key, int Depth, int Level, List<RdlAxisMember> Children)
{
    /// <summary>
    /// The variable assigned to this member.
    /// </summary>
    public string? Variable { get; set; }

    /// <summary>
    /// The variable assigned to this member's cell.
    /// </summary>
    public string? CellVariable { get; set; }

    /// <summary>
    /// The leaves the member's subtree occupies: one for a member without children,
    /// else the sum over its children.
    /// </summary>
    public int Leaves => Children.Count == 0 ? 1 : Children.Sum(c => c.Leaves);
}

/// <summary>A matrix build: the matrix behind it, its path, collection and scope,
/// its rows, the column tree and the header counts.</summary>
internal sealed record RdlMatrixBuild(
    RdlMatrix Matrix,
    string Path,
    RdlCollection Collection,
    RdlScope Scope,
    List<XElement> Rows,
    List<RdlAxisMember> ColumnTree,
    int RowHeaders,
    int ColumnHeaders)
{
    /// <summary>A scope over this build's collection, nested in its scope, that reads
    /// from the given matrix coordinate.</summary>
    public RdlScope At(string? row, int rowLevel, string? column, int columnLevel, string sums, bool cell) =>
        new(null, Collection, null, false, Scope, null) { Matrix = new RdlMatrixScope(Matrix, row, rowLevel, column, columnLevel, sums, cell) };
}
