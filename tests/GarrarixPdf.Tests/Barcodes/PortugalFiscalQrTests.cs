/*
 * Builds one Portuguese fiscal QR record and checks the exact payload string it writes, and that
 * parsing that string gives back equal values. It also expects bad field values to make ToPayload
 * throw, and fields out of order to make TryParse fail with a problem text.
 */
using Garrarix.Pdf.Barcodes;

namespace GarrarixPdf.Tests.Barcodes;

/// <summary>The fiscal QR code of a Portuguese invoice: its payload, read back, and the fields it refuses.</summary>
public sealed class PortugalFiscalQrTests
{
    /// <summary>
    /// Each call returns a new record, so every test and every `with` copy starts from the same
    /// values.
    /// </summary>
    private static PortugalFiscalQr Sample() => new()
    {
        IssuerTaxId = "123456789",
        DocumentType = "FT",
        Date = new DateOnly(2026, 1, 15),
        DocumentId = "FT AB2026/35",
        Atcud = "CSDF7T5H-35",
        VatSpaces = [new PortugalVatSpace("PT") { StandardBase = 100m, StandardVat = 23m }],
        TotalTaxes = 23m,
        TotalWithTaxes = 123m,
        HashCharacters = "Ab3x",
        CertificateNumber = "9999",
    };

    [Fact]
    public void Payload_ListsTheFieldsInOrderAndParsesBack()
    {
        string payload = Sample().ToPayload();

        // B, C and E are not set in Sample, so this string also fixes the values the type writes
        // for them; 100m and 23m come out as I7:100.00 and I8:23.00.
        Assert.Equal("A:123456789*B:999999990*C:PT*D:FT*E:N*F:20260115*G:FT AB2026/35*H:CSDF7T5H-35*I1:PT*I7:100.00*I8:23.00*N:23.00*O:123.00*Q:Ab3x*R:9999", payload);
        PortugalFiscalQr read = PortugalFiscalQr.Parse(payload);
        Assert.Equal(Sample().TotalWithTaxes, read.TotalWithTaxes);
        Assert.Equal(Sample().VatSpaces[0], read.VatSpaces[0]);
    }

    [Fact]
    public void InvalidFields_AreRefused()
    {
        // Two fields are wrong at once, so this checks only that ToPayload throws, not which field
        // it names.
        Assert.Throws<InvalidOperationException>(() => (Sample() with { IssuerTaxId = "12345678", Atcud = "ABC-1" }).ToPayload());
        // B comes before A here, which is the order fault the problem text must report.
        Assert.False(PortugalFiscalQr.TryParse("B:999999990*A:123456789", out _, out var problems));
        Assert.Contains(problems, problem => problem.Contains("out of order", StringComparison.Ordinal));
    }
}
