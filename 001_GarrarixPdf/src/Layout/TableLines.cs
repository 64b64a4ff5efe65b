namespace Garrarix.Pdf.Layout;

/// <summary>The rules drawn in a table.</summary>
[Flags]
public enum TableLines
{
    /// <summary>None.</summary>
    None = 0,
    /// <summary>Outer.</summary>
    Outer = 1,
    /// <summary>Head.</summary>
    Head = 2,
    /// <summary>Rows.</summary>
    Rows = 4,
    /// <summary>Columns.</summary>
    Columns = 8,
    /// <summary>All.</summary>
    All = Outer | Head | Rows | Columns,
}
