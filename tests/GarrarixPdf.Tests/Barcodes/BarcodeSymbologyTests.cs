using Garrarix.Pdf;
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Licensing;
using GarrarixPdf.Tests.Licensing;

namespace GarrarixPdf.Tests.Barcodes;

public sealed class BarcodeSymbologyTests
{
    [Fact]
    public void QrCode_ReadsBack_EvenWithDamagedModules()
    {
        Barcode code = Barcode.QrCode("HELLO WORLD 2026: ÄÖÜ and https://example.com/t/12345", QrErrorCorrection.Quartile);

        ModuleMatrix matrix = code.Matrix;
        // A few modules away from the finders flipped: the check codewords restore them.
        matrix[matrix.Width - 3, matrix.Height - 3] ^= true;
        matrix[matrix.Width - 4, matrix.Height - 9] ^= true;
        matrix[matrix.Width / 2, matrix.Height - 2] ^= true;

        QrDecoded? decoded = QrDecoder.Decode(matrix);
        Assert.NotNull(decoded);
        Assert.Equal("HELLO WORLD 2026: ÄÖÜ and https://example.com/t/12345", decoded.Text);
        Assert.Equal(QrErrorCorrection.Quartile, decoded.ErrorCorrection);
    }

    [Fact]
    public void QrReedSolomon_GivesTheStandardsCheckCodewords()
    {
        // HELLO WORLD at version 1-Q: the data codewords and their check codewords as the standard's worked example gives them.
        byte[] data = [0x20, 0x5B, 0x0B, 0x78, 0xD1, 0x72, 0xDC, 0x4D, 0x43, 0x40, 0xEC, 0x11, 0xEC];
        var ecc = new byte[13];
        ReedSolomon.Qr.Encode(data, ecc);
        Assert.Equal(new byte[] { 168, 72, 22, 82, 217, 54, 156, 0, 46, 15, 180, 122, 16 }, ecc);

        // More errors than half the check codewords cannot be corrected and are reported, not miscorrected.
        byte[] block = [.. data, .. ecc];
        for (int i = 0; i < 7; i++) block[i * 3] ^= 0x5A;
        Assert.False(ReedSolomon.Qr.Correct(block, 13));
    }

    [Fact]
    public void QrCodeSequence_SplitsTheTextOverSymbolsThatReadBackInOrder()
    {
        string text = string.Concat(Enumerable.Repeat("Structured append carries one text over several symbols. ", 6));
        IReadOnlyList<Barcode> symbols = Barcode.QrCodeSequence(text, QrErrorCorrection.Medium, maxVersion: 5);

        Assert.True(symbols.Count >= 2);
        Assert.All(symbols, (s, i) => Assert.Equal((i, symbols.Count), (s.SequenceIndex, s.SequenceCount)));
        Assert.Equal(text, string.Concat(symbols.Select(s => QrDecoder.Decode(s.Matrix)!.Text)));
    }

    [Fact]
    public void Gs1QrCode_CarriesTheElementStringBehindFnc1()
    {
        Gs1ElementString data = Gs1ElementString.Parse("(01)09506000134352(10)AB%12(21)7");
        Barcode code = Barcode.Gs1QrCode(data);

        // The reader turns FNC1 back into the group separator and keeps the literal percent sign.
        Assert.Equal("010950600013435210AB%12\u001D217", QrDecoder.Decode(code.Matrix)!.Text);
    }

    [Fact]
    public void MicroQrCode_TakesTheSmallestVersionWithTheModesItNeeds()
    {
        // Five digits fit M1; letters need M2, which has an alphanumeric mode; lower case needs byte mode, from M3.
        Assert.Equal(11, Barcode.MicroQrCode("12345").Width);
        Assert.Equal(13, Barcode.MicroQrCode("AB12").Width);
        Assert.Equal(15, Barcode.MicroQrCode("abc").Width);
        Assert.Throws<ArgumentException>(() => Barcode.MicroQrCode("12345", QrErrorCorrection.High));
    }

    [Fact]
    public void MicroQrCode_LaysItsModulesAsZintDoes()
    {
        // zint -b 97 --vers=1 and --vers=3 --dump, row by row: the zigzag runs upward first at every side.
        Assert.Equal("11111110101 10000010110 10111010100 10111010000 10111010111 10000010011 11111110100 00000000011 11001110011 "
            + "01010001100 11110000011", Barcode.MicroQrCode("12345").Matrix.ToString().TrimEnd().Replace('\n', ' '));
        Assert.Equal("111111101010101 100000100000001 101110100110010 101110100000110 101110101110000 100000101110100 111111101111001 "
            + "000000001101110 111101100010100 011010111010001 111100010011001 011100111001110 100110100101001 010010010001001 111101111111101",
            Barcode.MicroQrCode("GARRARIX 2026").Matrix.ToString().TrimEnd().Replace('\n', ' '));
    }

    [Fact]
    public void RectangularMicroQrCode_LaysItsModulesAsZintDoes()
    {
        // zint -b 145 --vers=1 (R7x43) and --vers=8 (R9x77), --secure=2 (M) or 4 (H), --dump: the rows top to bottom.
        Assert.Equal("""
            1111111010101010101011101010101010101010111
            1000001001011000011110101100110011011000101
            1011101010111001000011110000011010111111111
            1011101001100011000100010101111011000010001
            1011101000100111111011111010001010010010101
            1000001011111111000110111111001000111010001
            1111111010101010101011101010101010101011111
            """, RectangularMicroQrCode.Encode("12345", QrErrorCorrection.Medium, 7, 43).Modules.ToString().TrimEnd());
        Assert.Equal("""
            1111111010101010101011101010101010101010111
            1000001011011100101010110101000011001000001
            1011101011010101101011100101111010110011111
            1011101010111000011010010011001011011010001
            1011101001111111010111110100011010011010101
            1000001001110001011110110010011000101010001
            1111111010101010101011101010101010101011111
            """, RectangularMicroQrCode.Encode("12345", QrErrorCorrection.High, 7, 43).Modules.ToString().TrimEnd());
        Assert.Equal("""
            11111110101010101010101011101010101010101010101010111010101010101010101010111
            10000010011110000110011110100000010111100001011000101010110010110100010101101
            10111010100110111000101111111010010010100100001100111110011101110000111101001
            10111010100011100000000110010100010100000000100100001111101010101001111100110
            10111010000100110101010001000110100001010100100001010100011001100110111011111
            10000010010010110101010100111011101000001110100011000011001110011101011110001
            11111110110001001010111011111100011101011111110010111001000100100111010110101
            00000000010110011101111010100111001111111110011011101000011100001100101110001
            11101010101010101010101011101010101010101010101010111010101010101010101011111
            """, RectangularMicroQrCode.Encode("GARRARIX PDF", QrErrorCorrection.Medium, 9, 77).Modules.ToString().TrimEnd());
        Assert.Equal("""
            11111110101010101010101011101010101010101010101010111010101010101010101010111
            10000010111110000001111110111001101111001101010100101110110010101001110001101
            10111010111100111111010011100100010111000001100000111110011111001110100101001
            10111010010111000100000100101001111000000010000010001111000101010000001100010
            10111010010101010011000001101111100110000110110100010111111100101111110111111
            10000010110100110010001100001111111001000110111101000010010100111011000110001
            11111110101001010001011111101001101100000011100011111010101111001001011110101
            00000000011011110001011110101100000011100111110110101011111010110101111110001
            11101010101010101010101011101010101010101010101010111010101010101010101011111
            """, RectangularMicroQrCode.Encode("GARRARIX PDF", QrErrorCorrection.High, 9, 77).Modules.ToString().TrimEnd());

        // R7x43 at H holds three data codewords: twelve letters are refused by the encoder itself.
        ArgumentException tooLong = Assert.Throws<ArgumentException>(() => RectangularMicroQrCode.Encode("GARRARIX PDF", QrErrorCorrection.High, 7, 43));
        Assert.StartsWith("The data does not fit in a rectangular Micro QR Code", tooLong.Message);
    }

    [Fact]
    public void DataMatrix_ReadsBackInEveryEncodation()
    {
        // Upper case runs go in C40, lower case in Text, X12 and EDIFACT for their sets, bytes past 127 in Base256.
        foreach (string text in new[] { "GARRARIX PDF BARCODES", "invoice number twelve", "ABC*123>XYZ*456>", "@[\\]^_@[\\]^_=?;", "123456789012" })
            Assert.Equal(text, DataMatrixDecoder.Decode(Barcode.DataMatrix(text).Matrix));

        byte[] bytes = [.. Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 128))];
        Assert.Equal(System.Text.Encoding.Latin1.GetString(bytes), DataMatrixDecoder.Decode(Barcode.DataMatrixBytes(bytes).Matrix));
    }

    [Fact]
    public void DataMatrix_CarriesGs1AndIso15434Data()
    {
        Barcode gs1 = Barcode.Gs1DataMatrix(Gs1ElementString.Parse("(01)09506000134352(17)261231(10)LOT7"));
        // FNC1 in the first position marks GS1 data and reads as nothing.
        Assert.Equal("01095060001343521726123110LOT7", DataMatrixDecoder.Decode(gs1.Matrix));

        Iso15434Message message = Iso15434Message.Of(new Iso15434Format("06", "1PABC\u001DS123"));
        Assert.Equal(message.ToString(), DataMatrixDecoder.Decode(Barcode.DataMatrix(message).Matrix));
    }

    [Fact]
    public void Pdf417_ChecksItsCodewordsAsTheStandardsExample()
    {
        // "PDF417" at error correction level 1: the length descriptor and data codewords, then four check codewords.
        int[] all = [5, 453, 178, 121, 239, 0, 0, 0, 0];
        Pdf417.AddErrorCorrection(all, 5, 4);
        Assert.Equal(new[] { 452, 327, 657, 619 }, all[5..]);

        Barcode symbol = Barcode.Pdf417("PDF417 with its start and stop patterns");
        ModuleMatrix modules = symbol.Matrix;
        string firstRow = string.Concat(Enumerable.Range(0, modules.Width).Select(x => modules[x, 0] ? '1' : '0'));
        Assert.StartsWith("11111111010101000", firstRow);
        Assert.EndsWith("111111101000101001", firstRow);
    }

    [Fact]
    public void Aztec_LaysTheBullsEyeAndGrowsWithTheData()
    {
        Barcode small = Barcode.Aztec("Code 2D!");
        Assert.Equal(15, small.Width);
        ModuleMatrix m = small.Matrix;
        // The compact bull's-eye: dark centre, alternating rings out to the fifth.
        for (int ring = 0; ring <= 4; ring++)
            Assert.Equal(ring % 2 == 0, m[7 + ring, 7]);

        Barcode large = Barcode.Aztec(new string('x', 400));
        Assert.True(large.Width > 27);
    }

    [Fact]
    public void LinearSymbologies_FollowTheirStandardsTables()
    {
        // Code 128: "Wikipedia" in code set B, then digits in code set C.
        Assert.Equal(new[] { 104, 55, 73, 75, 73, 80, 69, 68, 73, 65 }, Code128.Values("Wikipedia", false));
        Assert.Equal(new[] { 105, 12, 34, 56 }, Code128.Values("123456", false));
        Assert.Equal(11 * 12 + 2, Barcode.Code128("Wikipedia").Width);

        // EAN-13 4006381333931: first digit 4 sets the left half to L G L L G G; the first 0 is L 0001101.
        Barcode ean = Barcode.Ean13("400638133393", "12");
        Assert.Equal("4006381333931 12", ean.Text);
        bool[] bars = ean.Linear!.Modules;
        Assert.Equal("1010001101", string.Concat(bars[..10].Select(b => b ? '1' : '0')));
        Assert.Equal(95 + 9 + 20, ean.Width);
        Assert.Throws<ArgumentException>(() => Barcode.Ean13("4006381333932"));

        Assert.Equal("96385074", Barcode.Ean8("9638507").Text);
        Assert.Equal(67, Barcode.Ean8("9638507").Width);
        Assert.Equal("036000291452", Barcode.UpcA("03600029145").Text);

        // Code 93: start, the characters, C and K, stop and the termination bar, nine modules each.
        Assert.Equal(9 * (4 + 4) + 1, Barcode.Code93("TEST").Width);
        Assert.Equal("PZN - 01234562", Barcode.Pzn("0123456").Text);
        Assert.Equal(BearerBars.Frame, Barcode.Itf14("1540014128876").Linear!.Bearers);
    }
}

[Collection(nameof(LicenceCollection))]
public sealed class PremiumBarcodeTests
{
    [Fact]
    public void PremiumSymbologies_RefuseWithoutALicence()
    {
        Assert.Throws<LicenseRequiredException>(() => Barcode.Gs1DataBar("09506000134352"));
    }

    [Fact]
    public void PremiumEncoders_BuildTheirSymbols()
    {
        // Pharmacode 1234: read from the right, wide bars count double.
        LinearBarcode pharma = Pharmacode.OneTrack(1234);
        Assert.Equal("10010011100111001001110010010011100111", string.Concat(pharma.Modules.Select(b => b ? '1' : '0')));

        // Australia Post: a standard customer barcode is 37 bars, framed by the start and stop bars.
        FourStateBarcode post = AustraliaPost.Build("39987520", null, AustraliaPostService.Customer);
        Assert.Equal(37, post.Bars.Count);
        Assert.Equal([FourStateBar.Ascender, FourStateBar.Tracker], post.Bars.Take(2));

        // Intelligent Mail: 65 bars.
        Assert.Equal(65, IntelligentMail.Build("01234567094987654321", "01234567891").Bars.Count);
    }

    [Fact]
    public void PostalBarcodes_DrawTheAscenderAboveAndTheDescenderBelow()
    {
        // The bars as zint gives them (-b 90 KIX, -b 70 RM4SCC): F full, A ascender, D descender, T tracker.
        Assert.Equal("TDFADDAATTFFTTFFDAFTDAFTDTAFTTFFTDFADDAATTFF", PostalBarcodes.KixBars("2500GG30250").ToString());
        Assert.Equal("ADADAADDATTFFDDAADFTADFTAAFDTF", PostalBarcodes.RoyalMailBars("AK05BB").ToString());
    }
}
