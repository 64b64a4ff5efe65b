namespace Garrarix.Pdf.Designer.Editing;

/// <summary>Which pages a header or footer of a master is shown on.</summary>
public enum MasterPages
{
    /// <summary>Every page.</summary>
    All,

    /// <summary>The first page only.</summary>
    First,

    /// <summary>Odd pages.</summary>
    Odd,

    /// <summary>Even pages.</summary>
    Even,
}
