namespace Garrarix.Pdf.Barcodes;

/// <summary>The issuing agencies that assign medical device unique identifiers.</summary>
public enum UdiIssuingAgency
{
    /// <summary>GS1.</summary>
    Gs1,

    /// <summary>HIBCC, the Health Industry Business Communications Council.</summary>
    Hibc,

    /// <summary>IFA, the Informationsstelle für Arzneispezialitäten.</summary>
    Ifa,
}
