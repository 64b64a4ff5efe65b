namespace Garrarix.Pdf.Layout;

/// <summary>The pages a header or footer is printed on.</summary>
public enum HeaderPages
{
    /// <summary>All.</summary>
    All,
    /// <summary>First.</summary>
    First,
    /// <summary>Last.</summary>
    Last,
    /// <summary>Not last.</summary>
    NotLast,
    /// <summary>Odd.</summary>
    Odd,
    /// <summary>Even.</summary>
    Even,
}
