namespace Garrarix.Pdf.Barcodes;

/// <summary>The EAN-13 and EAN-8 main symbols (ISO/IEC 15420), which UPC-A and the retail encoders build on.</summary>
internal static class Ean
{
    /// <summary>The bar and space widths of each digit in number set A, read space first.</summary>
    private static readonly string[] SetA = ["3211", "2221", "2122", "1411", "1132", "1231", "1114", "1312", "1213", "3112"];

    /// <summary>The number sets of EAN-13's left half, by the leading digit: O for set A, E for set B.</summary>
    private static readonly string[] Parity = ["OOOOOO", "OOEOEE", "OOEEOE", "OOEEEO", "OEOOEE", "OEEOOE", "OEEEOO", "OEOEOE", "OEOEEO", "OEEOEO"];

    /// <summary>
    /// The main symbol of <paramref name="length"/> (13 or 8) digits, from the digits without or with their
    /// check digit; a check digit given must be the right one.
    /// </summary>
    public static LinearBarcode Build(string digits, int length)
    {
        ArgumentNullException.ThrowIfNull(digits);
        string name = length == 13 ? "EAN-13" : "EAN-8";
        if ((digits.Length != length && digits.Length != length - 1) || !digits.All(char.IsAsciiDigit))
            throw new ArgumentException($"An {name} number is {length - 1} digits (the check digit is added) or {length} digits.", nameof(digits));
        int check = Gs1Checks.CheckDigit(digits.AsSpan(0, length - 1));
        if (digits.Length == length && digits[^1] - '0' != check)
            throw new ArgumentException($"The check digit of {digits} should be {check}.", nameof(digits));
        string all = digits[..(length - 1)] + (char)('0' + check);

        var modules = new List<bool>(length == 13 ? 95 : 67);
        LinearBarcode.AppendWidths(modules, "111");
        // EAN-13's first digit is carried by the number sets of the left half; EAN-8 uses set A throughout.
        string left = length == 13 ? all[1..7] : all[..4], right = length == 13 ? all[7..] : all[4..];
        string parity = length == 13 ? Parity[all[0] - '0'] : "OOOO";
        for (int i = 0; i < left.Length; i++) EanAddOn.AppendDigit(modules, left[i] - '0', parity[i] == 'E');
        EanAddOn.AppendSpaceFirst(modules, "11111");
        // Number set C is set A with bars and spaces swapped: the same widths, bar first.
        foreach (char d in right) LinearBarcode.AppendWidths(modules, SetA[d - '0']);
        LinearBarcode.AppendWidths(modules, "111");
        return new LinearBarcode(name, modules.ToArray(), all, length == 13 ? 11 : 7);
    }
}
