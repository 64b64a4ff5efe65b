namespace Garrarix.Pdf.Extract;

/// <summary>How a table was found.</summary>
public enum TableDetectionMethod
{
    /// <summary>By the ruling lines drawn around and between its cells.</summary>
    Ruled,

    /// <summary>By text aligned in columns over several lines, without rules.</summary>
    Aligned
}
