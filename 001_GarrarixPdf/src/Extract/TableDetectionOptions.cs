namespace Garrarix.Pdf.Extract;

/// <summary>What table detection looks for, and the limits it keeps to.</summary>
public sealed record TableDetectionOptions
{
    /// <summary>The options used when none are given.</summary>
    public static TableDetectionOptions Default { get; } = new();

    /// <summary>Whether tables drawn with ruling lines are looked for.</summary>
    public bool DetectRuled { get; init; } = true;

    /// <summary>Whether tables of aligned text without rules are looked for.</summary>
    public bool DetectAligned { get; init; } = true;

    /// <summary>The fewest columns a table has.</summary>
    public int MinColumns { get; init; } = 2;

    /// <summary>The fewest rows a table of aligned text has.</summary>
    public int MinAlignedRows { get; init; } = 3;

    /// <summary>The most ruling lines a page may have for ruled tables to be looked for.</summary>
    public int MaxRules { get; init; } = 5000;

    /// <summary>The most cells a table may have; a larger one is skipped with a warning.</summary>
    public int MaxCells { get; init; } = 10000;
}
