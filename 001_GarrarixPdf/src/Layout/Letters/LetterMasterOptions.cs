namespace Garrarix.Pdf.Layout.Letters;

/// <summary>Print-time options for a letter run.</summary>
public sealed record LetterMasterOptions
{
    /// <summary>The default: every mark, the first page only, page numbers on and no guides.</summary>
    public static LetterMasterOptions Default { get; } = new();

    /// <summary>Which marks to draw. Default is <see cref="LetterMarks.All"/>.</summary>
    public LetterMarks Marks { get; init; } = LetterMarks.All;

    /// <summary>Draw the boundary lines, barcode and OMR band on every page of the run rather than the
    /// first only. Default is <c>false</c>.</summary>
    public bool MarksOnEveryPage { get; init; }

    /// <summary>Which marks survive a strict QR scan's quiet-zone check (see <see cref="QrFrame"/>).
    /// Default is <see cref="Visibility.Always"/>; a stripped mark breaks the strict-scan alignment
    /// assumption.</summary>
    public Visibility MarksVisibility { get; init; } = Visibility.Always;

    /// <summary>Which value drives the OMR band's proof-centre mark (see <see cref="OmrBand"/>).
    /// Null, the default, draws them in <see cref="LetterMarkStyle.Default"/>.</summary>
    public LetterMarkStyle? MarkStyle { get; init; }

    /// <summary>Cut-sheet counters. Null, the default, prints none.</summary>
    public OmrMarks? Omr { get; init; }

    /// <summary>The inserter (2 o'clock) checkpoint. Null, the default, prints none.</summary>
    public ISheetCode? InserterCode { get; init; }

    /// <summary>Stamp the OCR line's pageable folio and the recipient-continuation OCR0 labels.
    /// Default is <c>true</c>.</summary>
    public bool PageNumbers { get; init; } = true;

    /// <summary>Draw the diagnostic chrome - boundary lines, OMR verify strip, inserter, OCR band, the
    /// OCR1..OCR4 column dividers, and the OCR0 layout-chip tick. <c>false</c> switches off BOTH the
    /// human-facing chrome AND the OCR machinery feeding it (see <c>LetterRunOptions.OcrColumnSpans</c> /
    /// <c>LetterRunOptions.RowSubdivider</c> / <c>LetterRunOptions.Ocr0RowSpans</c>); the live OCR tiles,
    /// the corners, the QR frame and the always-stamped text blocks are unaffected. Default is
    /// <c>false</c> - turn it on to diagnose the layout.</summary>
    public bool Guides { get; init; }
}
