namespace Garrarix.Pdf.EInvoice;

/// <summary>Whether a French e-reporting is a first one or replaces another.</summary>
public enum FranceEReportingType
{
    /// <summary>A first transmission.</summary>
    Initial,

    /// <summary>A transmission that replaces an earlier one.</summary>
    Replacement,
}
