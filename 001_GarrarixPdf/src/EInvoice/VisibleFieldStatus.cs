namespace Garrarix.Pdf.EInvoice;

/// <summary>How a field of the XML compares with the visible text.</summary>
public enum VisibleFieldStatus
{
    /// <summary>The visible text shows the value.</summary>
    Match,

    /// <summary>The visible text shows another value under the field's label.</summary>
    Mismatch,

    /// <summary>The visible text does not show the value.</summary>
    Missing,

    /// <summary>The XML has no value for the field.</summary>
    NotInXml,

    /// <summary>The value is in the PDF only as invisible text.</summary>
    Hidden,
}
