using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Licensing;
using GarrarixPdf.Tests.Licensing;

namespace GarrarixPdf.Tests.Barcodes;

public sealed class BarcodeDataTests
{
    [Fact]
    public void EpcQr_WritesThePayloadBanksRead()
    {
        EpcQr code = EpcQr.Create("Société Générale", "BE72 0000 0000 1616", 12.5m, remittance: "Invoice 2026-17");
        string payload = code.ToPayload();
        Assert.Equal("BCD\n002\n1\nSCT\n\nSociété Générale\nBE72000000001616\nEUR12.50\n\n\nInvoice 2026-17", payload);
        Assert.Equal(payload, QrDecoder.Decode(Barcode.QrCode(code).Matrix)!.Text);

        // Characters outside the Latin set are refused; Transliterate brings text into it.
        Assert.Throws<ArgumentException>(() => EpcQr.Create("Имя", "BE72000000001616"));
        Assert.Equal("Strasse AEsop EUR 5", EpcQr.Transliterate("Straße Æsop € 5"));
    }

    [Fact]
    public void Gs1ElementStrings_CheckTheirDataAgainstTheApplicationIdentifierTable()
    {
        Gs1ElementString data = Gs1ElementString.Parse("(01)09506000134352(17)261231(10)ABC123");
        Assert.Equal("0109506000134352172612311" + "0ABC123", data.ToEncoded());
        Assert.Equal("https://id.gs1.org/01/09506000134352/10/ABC123?17=261231", Gs1DigitalLink.ToUri(data));
        // Read back, the path's key and qualifier come first and the query's attributes after them.
        Assert.Equal("(01)09506000134352(10)ABC123(17)261231", Gs1DigitalLink.Parse("https://id.gs1.org/01/09506000134352/10/ABC123?17=261231").HumanReadable);

        // A wrong check digit, a date that does not exist and a missing required AI are all refused.
        Assert.Throws<Gs1Exception>(() => Gs1ElementString.Parse("(01)09506000134353"));
        Assert.Throws<Gs1Exception>(() => Gs1ElementString.Parse("(01)09506000134352(17)261331"));
        Assert.Throws<Gs1Exception>(() => Gs1ElementString.Parse("(10)ABC123"));
    }

    [Fact]
    public void HibcAndPpn_CarryTheirCheckCharacters()
    {
        // The worked example of the primary string: "+A123B0" sums to 68, and 68 mod 43 is P.
        Assert.Equal("+A123B0P", Hibc.Primary("A123", "B"));
        string both = Hibc.Concatenated("A123", "B", 0, new HibcSecondary(Lot: "LOT5", Expiry: new DateOnly(2027, 3, 31)));
        HibcData parsed = Hibc.Parse(both);
        Assert.Equal(("A123", "B", "LOT5", new DateOnly(2027, 3, 31)), (parsed.Labeler, parsed.Product, parsed.Secondary!.Lot, parsed.Secondary.Expiry));
        Assert.False(Hibc.IsValid(both[..^1] + (both[^1] == 'A' ? 'B' : 'A')));
        // "+A123Q0" sums to 83, and 83 mod 43 is 40, the '/': a secondary still links to it.
        Assert.Equal("+A123Q0/", Hibc.Primary("A123", "Q"));
        Assert.Equal('/', Hibc.Parse(Hibc.Secondary(new HibcSecondary(Lot: "LOT1"), "+A123Q0/")).LinkCharacter);

        // IFA: PZN 12345678 gives the PPN 11 12345678 42.
        Assert.Equal("111234567842", Ppn.FromPzn("12345678"));
        Assert.True(Ppn.IsValid("111234567842"));
        Assert.False(Ppn.IsValid("111234567843"));
    }

    [Fact]
    public void IndustryProfiles_ValidateForFree()
    {
        var pack = new MedicinePack { ProductCode = "09506000134353", Batch = "B1", Expiry = new DateOnly(2027, 1, 31), SerialNumber = new string('9', 21) };
        IReadOnlyList<ProfileProblem> problems = pack.Validate();
        Assert.Equal(["ProductCode", "SerialNumber"], problems.Select(p => p.Field));
        Assert.Empty((pack with { ProductCode = "111234567842", SerialNumber = "S1" }).Validate());
    }
}

[Collection(nameof(LicenceCollection))]
public sealed class IndustryProfileLicenceTests
{
    [Fact]
    public void IndustryProfileCodes_RefuseWithoutALicence()
    {
        var pack = new MedicinePack { ProductCode = "111234567842", Batch = "B1", Expiry = new DateOnly(2027, 1, 31), SerialNumber = "S1" };
        Assert.Throws<LicenseRequiredException>(() => pack.ToDataMatrix());
    }
}
