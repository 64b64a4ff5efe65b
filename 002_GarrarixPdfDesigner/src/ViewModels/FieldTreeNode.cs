using System.Collections.ObjectModel;
using Garrarix.Pdf.Designer.Editing;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
///     One field of the template's data model, as the explorer shows it.
/// </summary>
public sealed record FieldTreeNode(
    string Name, string Path, string Detail, DataFieldKind Kind)
{
    /// <summary>The fields this one holds; empty for a leaf.</summary>
    public ObservableCollection<FieldTreeNode> Children { get; } = [];

    /// <summary>
    ///     False when there is nothing to insert for this field; the tip then
    ///     shows <see cref="Detail" /> alone.
    /// </summary>
    public bool CanInsert { get; init; }

    /// <summary>True when the field is a list.</summary>
    public bool IsList => Kind == DataFieldKind.List;

    /// <summary>True when the field is a single value.</summary>
    public bool IsLeaf => Kind == DataFieldKind.Value;

    /// <summary>True when the field holds others: a group or a list.</summary>
    public bool IsBranch => !IsLeaf;

    /// <summary>Why it cannot be inserted, or what it binds.</summary>
    public string Tip => !CanInsert ? Detail
        : Kind switch
        {
            DataFieldKind.Group =>
                $"{Path} · {Detail}. Click to insert its values as lines of a paragraph, such as an address, or drag it onto the page.",
            DataFieldKind.List =>
                $"{Path} · {Detail} Click to insert a table with a row for each entry, or drag it onto the page.",
            _ => $"{{{Path}}}{(Detail.Length > 0 ? $" · {Detail}" : string.Empty)}. Click to insert it at the text cursor, or drag it onto the page."
        };
}
