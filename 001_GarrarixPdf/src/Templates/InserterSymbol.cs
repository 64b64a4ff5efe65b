using System.Globalization;
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Letters;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// The master's inserter symbol: a Data Matrix that stamps a code onto each printed sheet so an
/// inserting machine or a tray full of letters can tell them apart. "0006420103" is set 642, sheet 01
/// of 03. Reading the single symbol decodes the whole code at once. A record, so it compares by
/// value: a new <c>&lt;master inserter-code&gt;</c> on each letter replaces the setting rather than
/// stacking.
/// </summary>
/// <param name="Edge">The sheet edge the symbol sits on.</param>
/// <param name="Inset">The distance from that edge, in points.</param>
/// <param name="Top">The distance the top of the symbol sits below the top edge, in points.</param>
/// <param name="ModuleSize">The side of one square cell, in points.</param>
/// <param name="Shape">Square, or rectangular for a sheet with little room at the edge.</param>
/// <param name="JobId">The recipient job's own number, leading the code, or null for none.</param>
/// <param name="SetDigits">The width of the set field.</param>
/// <param name="SheetDigits">The width of the sheet and sheet-count fields.</param>
/// <param name="Duplex">Stamps both sides of the sheet.</param>
/// <param name="Visibility">When the symbol is drawn.</param>
internal sealed record InserterSymbol(
    OmrEdge Edge,
    double Inset,
    double Top,
    double ModuleSize,
    DataMatrixShape Shape,
    string? JobId,
    int SetDigits,
    int SheetDigits,
    bool Duplex,
    Visibility Visibility) : ISheetCode
{
    /// <summary>The default width of the set field.</summary>
    public const int DefaultSetDigits = 6;

    /// <summary>The default width of the sheet and sheet-count fields.</summary>
    public const int DefaultSheetDigits = 2;

    /// <summary>The widest set field.</summary>
    public const int MaxSetDigits = 9;

    /// <summary>The widest sheet field.</summary>
    public const int MaxSheetDigits = 4;

    /// <summary>The longest job number.</summary>
    public const int MaxJobDigits = 8;

    /// <summary>The default gap from the side edge: 5 mm.</summary>
    public static readonly double DefaultInset = Units.Mm(5);

    /// <summary>The default gap from the sheet's top edge: 20 mm.</summary>
    public static readonly double DefaultTop = Units.Mm(20);

    /// <summary>The default cell: 0.5 mm.</summary>
    public static readonly double DefaultModuleSize = Units.Mm(0.5);

    /// <summary>The inset a rectangular symbol gets: 8 mm.</summary>
    public static readonly double RectangularInset = Units.Mm(8);

    /// <summary>The cell a rectangular symbol gets: 0.4 mm.</summary>
    public static readonly double RectangularModuleSize = Units.Mm(0.4);

    /// <summary>Where the setting was written, for reporting a template error.</summary>
    internal SourcePos? Source { get; init; }

    /// <summary>
    /// A symbol with the usual defaults for a sheet. A rectangular one is for a sheet with little
    /// room at the edge: it sits 8 mm in, with a 0.4 mm cell.
    /// </summary>
    public static InserterSymbol Preset(bool rectangular) =>
        rectangular
            ? new InserterSymbol(
                global::Garrarix.Pdf.Layout.Letters.OmrEdge.Left,
                RectangularInset,
                DefaultTop,
                RectangularModuleSize,
                DataMatrixShape.Rectangle,
                null,
                DefaultSetDigits,
                DefaultSheetDigits,
                false,
                global::Garrarix.Pdf.Layout.Visibility.Always)
            : new InserterSymbol(
                global::Garrarix.Pdf.Layout.Letters.OmrEdge.Left,
                DefaultInset,
                DefaultTop,
                DefaultModuleSize,
                DataMatrixShape.Square,
                null,
                DefaultSetDigits,
                DefaultSheetDigits,
                false,
                global::Garrarix.Pdf.Layout.Visibility.Always);

    /// <summary>
    /// Whether <paramref name="jobId"/> is usable: null, or a non-empty run of up to
    /// <see cref="MaxJobDigits"/> ASCII digits. The job leads the decoded string, so its width shifts
    /// every field after it.
    /// </summary>
    public static bool IsJobId(string? jobId) =>
        jobId is null || (jobId.Length is > 0 and <= MaxJobDigits && jobId.All(char.IsAsciiDigit));

    Visibility ISheetCode.Shows => Visibility;

    bool ISheetCode.PrintsDuplex => Duplex;

    OmrEdge ISheetCode.SheetEdge => Edge;

    /// <summary>
    /// The decoded string for the sheet a printing is on: widths from the set number, sheet and the
    /// letter's own sheet count. Every sheet of one printing differs only in those last two.
    /// </summary>
    public string TextFor(int set, int sheet, int sheets)
    {
        // Sets and sheets count from 1, and a sheet past the letter's count is rejected. Together
        // these also keep sheets at 1 or more.
        ArgumentOutOfRangeException.ThrowIfLessThan(set, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(sheet, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(sheet, sheets);

        // A sheet field overflowing is the one mistake that turns the code into lies, so it
        // fails loudly rather than printing a count that reads back wrong.
        int capacity = Pow10(SheetDigits);
        // Two sheet digits give a capacity of 100, so a letter may have at most 99 sheets. A count
        // of 100 would print as "100" and no longer fit its two-digit field.
        if (sheets >= capacity)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sheets),
                sheets,
                $"The letter has {sheets} sheets; the inserter code counts up to {capacity - 1}. Set more SheetDigits.");
        }

        int setDigits = set % Pow10(SetDigits); // a 1234567th set reads back as 234567, read modulo the width
        // A null JobId adds nothing to the string. With JobId "12", set 642, sheet 1 of 3 and the
        // default widths, this gives "12" + "000642" + "01" + "03".
        return JobId + Digits(setDigits, SetDigits) + Digits(sheet, SheetDigits) + Digits(sheets, SheetDigits);
    }

    (double Left, double Top, double Width, double Height) ISheetCode.Area()
    {
        // Any count encodes at the same size as any other, so the area never changes with the letter.
        var data = DataMatrix.Encode(TextFor(1, 1, 1), new DataMatrixOptions { Shape = Shape });
        return (Inset, Top, data.Modules.Width * ModuleSize, data.Modules.Height * ModuleSize);
    }

    void ISheetCode.Draw(PdfCanvas canvas, PdfRectangle sheetBox, int set, int page, int count, bool duplex) =>
        Draw(canvas, sheetBox, set, page, count, duplex);

    /// <summary>
    /// Draws the code for one page of a printing. A page without a sheet draws nothing, like the other marks.
    /// </summary>
    public void Draw(PdfCanvas canvas, PdfRectangle sheetBox, int set, int page, int count, bool duplex)
    {
        (int sheet, bool back)? placement = OmrMarks.SheetOf(page, count, duplex);
        // OmrMarks.SheetOf gives null for a page that has no sheet.
        if (placement is not (int sheet, _))
        {
            return;
        }

        // A 100-page duplex letter has 50 sheets and still fits; a letter past what SheetDigits
        // counts fails here with the position of its setting.
        int sheets = duplex ? (count + 1) / 2 : count;
        // Only a setting with a known position reports here. Without Source the same overflow
        // still throws, from TextFor, as an ArgumentOutOfRangeException. A duplex letter of 5
        // pages has (5 + 1) / 2 = 3 sheets.
        if (Source is { } source && sheets >= Pow10(SheetDigits))
        {
            string message = string.Create(
                CultureInfo.InvariantCulture,
                $"<master inserter-code>: letter {set} has {sheets} sheets, and the inserter code counts up to {Pow10(SheetDigits) - 1}. Split the letter, or print it without the inserter code.");
            throw new TemplateException(
                [new TemplateDiagnostic(TemplateSeverity.Error, "AXT0323", message, source.Line, source.Column, source.Template)]);
        }

        var data = DataMatrix.Encode(TextFor(set, sheet, sheets), new DataMatrixOptions { Shape = Shape });
        double width = data.Modules.Width * ModuleSize;
        double height = data.Modules.Height * ModuleSize;
        // On the right edge, Inset is the gap between the sheet's right edge and the symbol's
        // right side, so the width is subtracted as well.
        double left = Edge == global::Garrarix.Pdf.Layout.Letters.OmrEdge.Left
            ? sheetBox.Left + Inset
            : sheetBox.Right - Inset - width;
        // PDF y grows upward, so Top is measured down from the sheet's top edge to the symbol's
        // top. The height is then subtracted to reach its bottom.
        double bottom = sheetBox.Top - Top - height;

        // Marked as an Artifact so the symbol stays out of the page's real content, such as
        // extracted text or what a screen reader reads.
        canvas.BeginMarkedContent("Artifact");
        BarcodeCanvas.DrawModules(canvas, data.Modules, left, bottom, ModuleSize);
        canvas.EndMarkedContent();
    }

    // Zero-padded to the field's exact width: the code is read by a machine against these widths.
    private static string Digits(int value, int digits) =>
        value.ToString(new string('0', digits), CultureInfo.InvariantCulture);

    /// <summary>
    /// 10^9 is the largest power of ten an int holds, which matches MaxSetDigits.
    /// </summary>
    private static int Pow10(int digits)
    {
        int result = 1;
        for (int i = 0; i < digits; i++)
        {
            result *= 10;
        }

        return result;
    }
}
