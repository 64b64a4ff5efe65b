namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Pharmacode (Laetus): a number written as narrow and wide bars on one track, or as full, top and bottom
/// bars on two tracks.
/// </summary>
internal static class Pharmacode
{
    /// <summary>
    /// The one-track symbol of 3 to 131,070: read from the right, a narrow bar counts 2^n and a wide bar
    /// 2^(n+1). A narrow bar is one module, a wide bar three, and the space between two bars two.
    /// </summary>
    public static LinearBarcode OneTrack(int value)
    {
        if (value is < 3 or > 131_070)
            throw new ArgumentOutOfRangeException(nameof(value), value, "A one-track Pharmacode holds 3 to 131,070.");
        var bars = new List<bool>();     // Wide bars, right to left.
        for (int rest = value; rest > 0;)
        {
            bool wide = rest % 2 == 0;
            bars.Add(wide);
            rest = wide ? (rest - 2) / 2 : (rest - 1) / 2;
        }
        bars.Reverse();
        var modules = new List<bool>();
        for (int i = 0; i < bars.Count; i++)
        {
            if (i > 0) modules.AddRange([false, false]);
            for (int m = 0; m < (bars[i] ? 3 : 1); m++) modules.Add(true);
        }
        return new LinearBarcode("Pharmacode", modules.ToArray(), value.ToString(System.Globalization.CultureInfo.InvariantCulture), 6);
    }

    /// <summary>
    /// The two-track symbol of 4 to 64,570,080, as a two-row matrix, top track first: read from the right,
    /// a bottom bar counts 3^n, a top bar 2 × 3^n and a full bar 3 × 3^n, with a bar and a space of one module each.
    /// </summary>
    public static ModuleMatrix TwoTrack(int value)
    {
        if (value is < 4 or > 64_570_080)
            throw new ArgumentOutOfRangeException(nameof(value), value, "A two-track Pharmacode holds 4 to 64,570,080.");
        var bars = new List<int>();      // 0 full, 1 bottom, 2 top; right to left.
        for (int rest = value; rest > 0;)
        {
            switch (rest % 3)
            {
                case 0:
                    bars.Add(0);
                    rest = (rest - 3) / 3;
                    break;
                case 1:
                    bars.Add(1);
                    rest = (rest - 1) / 3;
                    break;
                default:
                    bars.Add(2);
                    rest = (rest - 2) / 3;
                    break;
            }
        }
        bars.Reverse();
        var matrix = new ModuleMatrix(bars.Count * 2 - 1, 2);
        for (int i = 0; i < bars.Count; i++)
        {
            matrix[i * 2, 0] = bars[i] is 0 or 2;
            matrix[i * 2, 1] = bars[i] is 0 or 1;
        }
        return matrix;
    }
}
