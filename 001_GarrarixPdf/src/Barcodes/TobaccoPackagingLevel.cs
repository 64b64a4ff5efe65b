namespace Garrarix.Pdf.Barcodes;

/// <summary>The packaging level an EU tobacco unique identifier marks.</summary>
public enum TobaccoPackagingLevel
{
    /// <summary>A unit packet.</summary>
    Unit,

    /// <summary>An aggregated packaging, such as a carton or a case.</summary>
    Aggregated,
}
