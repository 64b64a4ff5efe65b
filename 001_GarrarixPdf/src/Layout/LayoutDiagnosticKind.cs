namespace Garrarix.Pdf.Layout;

/// <summary>The kind of a layout diagnostic.</summary>
public enum LayoutDiagnosticKind
{
    /// <summary>Missing glyphs.</summary>
    MissingGlyphs,
    /// <summary>Unknown font.</summary>
    UnknownFont,
    /// <summary>Standard font fallback.</summary>
    StandardFontFallback,
    /// <summary>Synthetic face.</summary>
    SyntheticFace,
    /// <summary>Script needs shaper.</summary>
    ScriptNeedsShaper,
    /// <summary>Missing resource.</summary>
    MissingResource,
    /// <summary>Missing target.</summary>
    MissingTarget,
    /// <summary>Duplicate id.</summary>
    DuplicateId,
    /// <summary>Targets on different pages.</summary>
    TargetsOnDifferentPages,
    /// <summary>Element exceeds area.</summary>
    ElementExceedsArea,
    /// <summary>Break inside unbreakable.</summary>
    BreakInsideUnbreakable,
    /// <summary>Image not usable.</summary>
    ImageNotUsable,
    /// <summary>Lost visibility.</summary>
    LostVisibility,
    /// <summary>Unsupported structure.</summary>
    UnsupportedStructure,
    /// <summary>Buffered layout.</summary>
    BufferedLayout,
    /// <summary>Barcode out of specification.</summary>
    BarcodeOutOfSpecification,
    /// <summary>Barcode printer fit.</summary>
    BarcodePrinterFit,
    /// <summary>Page overflow.</summary>
    PageOverflow,
}
