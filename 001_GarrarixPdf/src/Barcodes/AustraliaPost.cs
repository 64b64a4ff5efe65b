using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The Australia Post 4-state barcodes: a format control code, the 8-digit delivery point identifier,
/// optional customer information, filler, and four Reed-Solomon parity symbols over GF(64) between the
/// start and stop bars.
/// </summary>
/// <remarks>
/// Each bar is written as a digit: 0 full, 1 ascender, 2 descender, 3 tracker. Three bars make a symbol
/// of GF(64), the parity is reckoned over those symbols.
/// </remarks>
internal static class AustraliaPost
{
    /// <summary>The bars of the digits in the N encoding.</summary>
    private static readonly string[] NTable = ["00", "01", "02", "10", "11", "12", "20", "21", "22", "30"];

    /// <summary>The characters of the C encoding, in the order of <see cref="CTable"/>.</summary>
    private const string CSet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz #";

    /// <summary>The bars of each character of the C encoding.</summary>
    private static readonly string[] CTable =
    [
        "222", "300", "301", "302", "310", "311", "312", "320", "321", "322",
        "000", "001", "002", "010", "011", "012", "020", "021", "022", "100", "101", "102", "110",
        "111", "112", "120", "121", "122", "200", "201", "202", "210", "211", "212", "220", "221",
        "023", "030", "031", "032", "033", "103", "113", "123", "130", "131", "132", "133", "203",
        "213", "223", "230", "231", "232", "233", "303", "313", "323", "330", "331", "332", "333",
        "003", "013",
    ];

    /// <summary>The bars of a delivery point identifier; needs the premium barcodes feature and its licence.</summary>
    public static FourStateBarcode Encode(string dpid, string? customerInformation = null, AustraliaPostService service = AustraliaPostService.Customer)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();
        License.Require(LicensedFeature.BarcodesPremium);
        return Build(dpid, customerInformation, service);
    }

    internal static FourStateBarcode Build(string dpid, string? customerInformation, AustraliaPostService service)
    {
        ArgumentNullException.ThrowIfNull(dpid);
        if (dpid.Length != 8 || !dpid.All(char.IsAsciiDigit))
            throw new ArgumentException("An Australia Post delivery point identifier has 8 digits.", nameof(dpid));
        string info = customerInformation ?? string.Empty;
        bool numeric = info.All(char.IsAsciiDigit);
        if (!numeric && info.Any(c => !CSet.Contains(c)))
            throw new ArgumentException("Australia Post customer information holds digits, letters, space and # only.", nameof(customerInformation));
        if (info.Length > 0 && service != AustraliaPostService.Customer)
            throw new ArgumentException("Only a customer barcode carries customer information.", nameof(customerInformation));

        int infoBars = numeric ? info.Length * 2 : info.Length * 3;
        (string fcc, int length) = service switch
        {
            AustraliaPostService.ReplyPaid => ("45", 37),
            AustraliaPostService.Routing => ("87", 37),
            AustraliaPostService.Redirection => ("92", 37),
            _ when info.Length == 0 => ("11", 37),
            _ when infoBars <= 16 => ("59", 52),
            _ when infoBars <= 31 => ("62", 67),
            _ => throw new ArgumentException("Australia Post customer information is at most 15 digits or 10 characters.", nameof(customerInformation)),
        };

        var data = new System.Text.StringBuilder();
        foreach (char c in fcc + dpid) data.Append(NTable[c - '0']);
        foreach (char c in info) data.Append(numeric ? NTable[c - '0'] : CTable[CSet.IndexOf(c)]);
        // Tracker bars fill the data to the symbol's length less start, stop and parity.
        while (data.Length < length - 16) data.Append('3');

        // Three bars make one symbol of GF(64), read as a base-four number.
        var symbols = new int[data.Length / 3];
        for (int i = 0; i < symbols.Length; i++)
            symbols[i] = (data[i * 3] - '0') * 16 + (data[i * 3 + 1] - '0') * 4 + data[i * 3 + 2] - '0';
        var parity = new int[4];
        AztecReedSolomon.Of(6).Encode(symbols, parity);
        foreach (int p in parity) data.Append((char)('0' + p / 16)).Append((char)('0' + p / 4 % 4)).Append((char)('0' + p % 4));

        string all = "13" + data + "13";
        FourStateBar[] bars = [.. all.Select(c => c switch
        {
            '0' => FourStateBar.Full,
            '1' => FourStateBar.Ascender,
            '2' => FourStateBar.Descender,
            _ => FourStateBar.Tracker,
        })];
        return new FourStateBarcode("Australia Post", bars, fcc + " " + dpid + (info.Length > 0 ? " " + info : ""), FourStateGeometry.AustraliaPost);
    }
}
