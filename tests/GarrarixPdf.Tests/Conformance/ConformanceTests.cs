/*
 * Runs the validators and converters for PDF/UA, PDF/A, PDF/X and PDF/VT on small built files,
 * plus the font analysis. Each conversion test reads the result's report, reopens its Data and
 * then detects or validates the reopened file. Calling Validate with a PDF/A standard throws
 * without a licence, but Run with a ValidationProfile still reports PDF/A failures, so the PDF/A
 * checks are tested through Run.
 */
using Garrarix.Pdf;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Objects;
using GarrarixPdf.Tests.Core;
using GarrarixPdf.Tests.Licensing;

namespace GarrarixPdf.Tests.Conformance;

/// <summary>
/// xUnit does not run classes of one collection in parallel, so these tests never overlap with the
/// other classes in LicenceCollection.
/// </summary>
[Collection(nameof(LicenceCollection))]
public sealed class ConformanceTests
{
    /// <summary>
    /// The content sets a DeviceRGB stroke colour with RG and strokes one line; the tests expect
    /// this file to fail the tagging, title and output intent rules.
    /// </summary>
    private static readonly byte[] RedLine = SamplePdf.OnePage("1 0 0 RG 0 0 m 100 100 l S");

    /// <summary>
    /// Only rule names are kept, in a set, so a rule that fails several times counts once and the
    /// checks ignore order.
    /// </summary>
    private static HashSet<string> Rules(ValidationReport report) => [.. report.Failures.Select(f => f.Rule)];

    [Fact]
    public void PdfUa_AcceptsATaggedFile_AndListsWhatAnUntaggedOneLacks()
    {
        using (var tagged = PdfFile.Open(TaggedSample.Build()))
        {
            var report = PdfValidator.Validate(tagged, PdfUa.Ua1);
            Assert.True(report.IsValid, report.ToString());
        }

        using var plain = PdfFile.Open(RedLine);
        var rules = Rules(PdfValidator.Validate(plain, PdfUa.Ua1));
        // Superset lets the report list more rules than these six; only these must all be among
        // them.
        Assert.Superset(new HashSet<string> { "identification", "title", "display-doc-title", "mark-info", "structure-tree", "untagged-content" }, rules);
    }

    [Fact]
    public void PdfUa_ReportsUnclaimedContent_AndAFigureWithoutAlternateText()
    {
        // Built with claimedMcid 1, so the structure tree and the content disagree on which marked
        // content is claimed.
        using (var unclaimed = PdfFile.Open(TaggedSample.Build(claimedMcid: 1)))
        {
            Assert.Contains("content-mcid", Rules(PdfValidator.Validate(unclaimed, PdfUa.Ua1)));
        }
        using var figure = PdfFile.Open(TaggedSample.Build(type: "Figure"));
        // Single means the missing alternate text is the only failure; the Figure tag itself
        // passes.
        var failure = Assert.Single(PdfValidator.Validate(figure, PdfUa.Ua1).Failures);
        Assert.Equal("figure-alt", failure.Rule);
    }

    [Fact]
    public void PdfUa_ConvertSetsTitleLanguageAndIdentification()
    {
        // The input lacks the declaration, and the options supply the title and language the
        // converter writes.
        var result = PdfUa.Convert(TaggedSample.Build(declared: false), PdfUa.Ua1,
            new PdfUaConversionOptions { Title = "Sample", Language = "en" });

        Assert.True(result.IsConformant, result.Report.ToString());
        using var converted = PdfFile.Open(result.Data);
        Assert.Equal(PdfUa.Ua1, PdfUa.Detect(converted));
    }

    [Fact]
    public void PdfA_ValidationRefusesWithoutLicence()
    {
        using var file = PdfFile.Open(RedLine);
        Assert.Throws<LicenseRequiredException>(() => PdfValidator.Validate(file, PdfA.A2b));
    }

    [Fact]
    public void PdfA_ChecksBehindTheLicence_FindDeviceColourWithoutOutputIntent()
    {
        using var file = PdfFile.Open(RedLine);
        // Unlike Validate, Run with a profile reports the PDF/A failures here without a licence.
        var report = PdfValidator.Run(file, new ValidationProfile { Standards = [PdfA.A2b] });

        Assert.False(report.IsValid);
        Assert.Contains("device-rgb", Rules(report));
    }

    [Fact]
    public void PdfA_FindsForbiddenActionsWrittenInPlace()
    {
        // The open action and the actions a link runs next are direct dictionaries, not objects of their own.
        using var file = PdfFile.Open(SamplePdf.Build(
            "<< /Type /Catalog /Pages 2 0 R /OpenAction << /S /ResetForm >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [4 0 R] >>",
            "<< /Type /Annot /Subtype /Link /Rect [0 0 10 10] /F 4 /A << /S /URI /URI (https://example.com/) /Next [<< /S /Hide /T (x) >>] >> >>"));
        var report = PdfValidator.Run(file, new ValidationProfile { Standards = [PdfA.A2b] });

        // The ResetForm open action and the Hide action in Next give the two failures; the URI
        // action is not counted.
        Assert.Equal(2, report.Failures.Count(f => f.Rule == "action-type"));
    }

    [Fact]
    public void PdfA1a_RoleMap_TakesThePdf14TypesAsStandard()
    {
        using var standard = PdfFile.Open(TaggedSample.Build());
        using var custom = PdfFile.Open(TaggedSample.Build(type: "Custom"));

        // The default type passes the PDF 1.4 check, while "Custom" must be mapped and so fails
        // role-map.
        Assert.DoesNotContain("role-map", Rules(PdfValidator.Run(standard, new ValidationProfile { Standards = [PdfA.A1a] })));
        Assert.Contains("role-map", Rules(PdfValidator.Run(custom, new ValidationProfile { Standards = [PdfA.A1a] })));
    }

    [Fact]
    public void PdfA_ConvertAddsTheOutputIntentAndMetadata()
    {
        var result = PdfA.Convert(RedLine, PdfA.A2b);

        Assert.True(result.IsConformant, result.Report.ToString());
        using var converted = PdfFile.Open(result.Data);
        Assert.Equal(PdfA.A2b, PdfA.Detect(converted));
    }

    /// <summary>The header of a CMYK printer profile: all that the PDF/X output intent rules read of it.</summary>
    private static byte[] PrinterProfileHeader()
    {
        // 128 bytes of ICC header plus a four-byte tag count that stays zero.
        var profile = new byte[132];
        // The profile size field at offset 0 holds 132, the array's own length.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(profile, (uint)profile.Length);
        // Bytes 8 and 9 give version 2.4: major 2, and 0x40 puts minor 4 in the high nibble.
        profile[8] = 2;
        profile[9] = 0x40;
        "prtrCMYKLab "u8.CopyTo(profile.AsSpan(12));
        "acsp"u8.CopyTo(profile.AsSpan(36));
        return profile;
    }

    [Fact]
    public void PdfX_ConvertAndValidate()
    {
        var result = PdfX.Convert(RedLine, PdfX.X4, new PdfXConversionOptions
        {
            OutputIntentProfile = PrinterProfileHeader(),
            OutputConditionIdentifier = "Custom",
            Title = "Sample",
        });

        // The converter's own report is checked first, and then a fresh validation of the reopened
        // file.
        Assert.True(result.IsConformant, result.Report.ToString());
        using var converted = PdfFile.Open(result.Data);
        Assert.True(PdfValidator.Validate(converted, PdfX.X4).IsValid);
    }

    [Fact]
    public void PdfX_ConvertTurnsOverprintBackOnAfterTheWhitePaint()
    {
        // White is filled under overprint, then a form is drawn with no state operator between.
        const string content = "/G1 gs 1 g 0 0 5 5 re f /Fm Do";
        const string form = "0 0 1 rg 0 0 2 2 re f";
        // Each Length is the string length, one byte per character here; the newline before
        // endstream is not counted.
        var pdf = SamplePdf.Build(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /ExtGState << /G1 << /OP true /op true /OPM 1 >> >> /XObject << /Fm 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            $"<< /Type /XObject /Subtype /Form /BBox [0 0 10 10] /Length {form.Length} >>\nstream\n{form}\nendstream");
        var result = PdfX.Convert(pdf, PdfX.X4, new PdfXConversionOptions
        {
            OutputIntentProfile = PrinterProfileHeader(),
            OutputConditionIdentifier = "Custom",
            Title = "Sample",
        });

        using var converted = PdfFile.Open(result.Data);
        // The first kid of the page tree is the only page, so the cast to PdfDictionary holds.
        var page = (PdfDictionary)converted.Catalog.GetDictionary(PdfName.Pages)!.GetArray(PdfName.Kids)!.Get(0)!;
        // Latin1 maps each decoded byte to one character, so the regex sees the operators exactly
        // as written.
        var written = System.Text.Encoding.Latin1.GetString(page.GetStream(PdfName.Contents)!.ReadDecoded());
        // The state that turns overprint off for the white fill goes before its path; the one that
        // turns it back on for the form goes after the fill.
        Assert.Matches(@"^/G1 gs 1 g /\S+ gs\s+0 0 5 5 re f /\S+ gs\s+/Fm Do", written);
    }

    [Fact]
    public void PdfVt_ConvertWritesThePartsAndValidates()
    {
        // One part with Recipient metadata; the PDF/X options also carry the output intent that
        // PDF/VT needs.
        var result = PdfVt.Convert(RedLine, [new PdfVtPart(1, 1) { Metadata = new Dictionary<string, string> { ["Recipient"] = "A" } }],
            new PdfXConversionOptions { OutputIntentProfile = PrinterProfileHeader(), OutputConditionIdentifier = "Custom", Title = "Sample" });

        Assert.True(result.IsConformant, result.Report.ToString());
        using var converted = PdfFile.Open(result.Data);
        Assert.Equal(PdfVt.Vt1, PdfVt.Detect(converted));
        Assert.True(PdfValidator.Validate(converted, PdfVt.Vt1).IsValid);
    }

    [Fact]
    public void PdfFonts_AnalyzeListsAFontThatIsNotEmbedded()
    {
        // The content is "BT /F1 12 Tf 10 10 Td (Hello) Tj ET", which is 35 characters, matching
        // the Length entry.
        byte[] pdf = SamplePdf.Build(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            "<< /Length 35 >>\nstream\nBT /F1 12 Tf 10 10 Td (Hello) Tj ET\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        using var file = PdfFile.Open(pdf);

        // The Type1 Helvetica dictionary has no FontDescriptor or font file, so the font is
        // reported as not embedded.
        var font = Assert.Single(PdfFonts.Analyze(file));

        Assert.Equal("Helvetica", font.Name);
        Assert.False(font.IsEmbedded);
        // The font is used on the single page, which is listed as 1, so page numbers start at one.
        Assert.Equal(new[] { 1 }, font.Pages);
    }
}
