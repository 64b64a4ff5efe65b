using System;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// What a printer is asked to do with a printed file.
/// </summary>
/// <remarks>
/// <para>
/// Every value here is advisory: a printer is free to ignore a duplex request it cannot
/// serve, or paper size it does not carry.
/// </para>
/// </remarks>
public sealed record PdfPrintOptions
{
    /// <summary>
    /// How many copies the printer is asked to make.
    /// </summary>
    public int Copies
    {
        get;
        init
        {
            // Zero or a negative count throws ArgumentOutOfRangeException. The check runs only
            // when a caller sets Copies, and the default of 1 already meets it. No upper bound is
            // enforced here, so any count from 1 to int.MaxValue is accepted and passed on to the
            // printer as requested.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            field = value;
        }
    } = 1;

    /// <summary>
    /// Which sides a sheet is printed on, or <see langword="null"/> to leave it to the
    /// printer's configured default.
    /// </summary>
    public PdfPrintSides? Sides { get; init; }

    /// <summary>
    /// The media requested: a CUPS media name such as <c>iso_a4_210x297mm</c> or
    /// <c>na_letter_8.5x11in</c>. Printer-specific; <see langword="null"/> leaves the
    /// choice to the printer's default tray.
    /// </summary>
    public string? Media { get; init; }

    /// <summary>
    /// Whether to print in colour. <see langword="null"/> (the default) leaves the
    /// printer to decide on its own. <see langword="false"/> asks for monochrome
    /// output.
    /// </summary>
    public bool? Color { get; init; }

    /// <summary>
    /// A title identifying the job, shown in the printer's queue and printed on some
    /// printers' banner pages. Defaults to <c>document.pdf</c>.
    /// </summary>
    public string JobName { get; init; } = "document.pdf";

    /// <summary>
    /// The name of the user printing, recorded on the job. Defaults to <c>garrarix-pdf</c>.
    /// </summary>
    public string UserName { get; init; } = "garrarix-pdf";

    /// <summary>
    /// Whether the file's content is checked against its document format before it is
    /// queued. <see langword="false"/> (the default) trusts the caller.
    /// </summary>
    public bool CheckDocumentFormat { get; init; }
}
