namespace Garrarix.Pdf.Designer.Editing;

/// <summary>What a field of the data holds.</summary>
public enum DataFieldKind
{
    /// <summary>A single value.</summary>
    Value,

    /// <summary>A group of named fields (an object).</summary>
    Group,

    /// <summary>A list of items (an array).</summary>
    List,
}
