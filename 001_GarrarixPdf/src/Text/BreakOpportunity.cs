namespace Garrarix.Pdf.Text;

/// <summary>Whether a line may break after a code unit (UAX #14).</summary>
public enum BreakOpportunity : byte
{
    /// <summary>No break here.</summary>
    None,

    /// <summary>A line may break here.</summary>
    Allowed,

    /// <summary>A line must break here.</summary>
    Mandatory,
}
