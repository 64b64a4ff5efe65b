namespace Garrarix.Pdf.Barcodes;

/// <summary>The linear symbol a GS1 Composite symbol is built on.</summary>
public enum Gs1CompositeLinear
{
    /// <summary>EAN-13.</summary>
    Ean13,

    /// <summary>EAN-8.</summary>
    Ean8,

    /// <summary>UPC-A.</summary>
    UpcA,

    /// <summary>UPC-E.</summary>
    UpcE,

    /// <summary>GS1-128.</summary>
    Gs1128,

    /// <summary>GS1 DataBar Omnidirectional.</summary>
    DataBar,

    /// <summary>GS1 DataBar Truncated.</summary>
    DataBarTruncated,

    /// <summary>GS1 DataBar Stacked.</summary>
    DataBarStacked,

    /// <summary>GS1 DataBar Stacked Omnidirectional.</summary>
    DataBarStackedOmnidirectional,

    /// <summary>GS1 DataBar Limited.</summary>
    DataBarLimited,

    /// <summary>GS1 DataBar Expanded.</summary>
    DataBarExpanded,

    /// <summary>GS1 DataBar Expanded Stacked.</summary>
    DataBarExpandedStacked,
}
