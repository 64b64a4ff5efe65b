/*
 * Sends a PDF to a printer started by IppPrinter.Start and checks the jobs that printer records.
 * The first test checks that the job name, copies and sides options arrive as job attributes, and
 * that the job id returned by the send can be used to query the job's state. The second starts a
 * printer that lists only another document format and expects the send to fail with no job
 * created.
 */
using System.Text;
using Garrarix.Pdf.Stubs;
using Garrarix.Pdf.Tools;

namespace Garrarix.Pdf.Tests.Document;

public sealed class PrintTests
{
    /// <summary>
    /// Only a header line and an end-of-file line; the stored job bytes are compared with these
    /// exactly.
    /// </summary>
    private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.7\n%stand-in document\n%%EOF\n");

    [Fact]
    public async Task SendAsync_PrintsTheDocumentWithItsJobAttributes()
    {
        using var printer = IppPrinter.Start();

        var result = await PdfPrint.SendAsync(Pdf, printer.Address,
            new PdfPrintOptions { JobName = "letters.pdf", Copies = 2, Sides = PdfPrintSides.TwoSidedLongEdge, CheckDocumentFormat = true });

        Assert.True(result.Succeeded, result.Message);
        var job = Assert.Single(printer.Jobs);
        Assert.Equal(job.Id, result.JobId);
        Assert.Equal(Pdf, job.Document);
        Assert.Equal("letters.pdf", job.Name);
        Assert.Equal("2", job.Attributes["copies"]);
        Assert.Equal("two-sided-long-edge", job.Attributes["sides"]);
        // JobId is nullable, so Value is read only after Succeeded has been checked.
        var status = await PdfPrint.GetJobStatusAsync(printer.Address, result.JobId!.Value);
        Assert.Equal("completed", status.State);
    }

    [Fact]
    public async Task SendAsync_RefusesAPrinterThatDoesNotListPdf()
    {
        using var printer = IppPrinter.Start("image/pwg-raster");

        var result = await PdfPrint.SendAsync(Pdf, printer.Address, new PdfPrintOptions { CheckDocumentFormat = true });

        Assert.False(result.Succeeded);
        // A refusal carries the printer's status code in the result, not only a failed flag.
        Assert.Equal(0x040A, result.StatusCode);
        Assert.Empty(printer.Jobs);
    }
}
