namespace Garrarix.Pdf.Barcodes;

/// <summary>What the Interleaved 2 of 5 symbols share: the two weightings of a bar.</summary>
static class Linear
{
    /// <summary>A wide element is two or three narrow modules.</summary>
    public static void CheckRatio(int wideToNarrow)
    {
        // Any other ratio is refused, including 1, which would make wide and narrow the same.
        if (wideToNarrow is not (2 or 3))
            throw new ArgumentOutOfRangeException(nameof(wideToNarrow), wideToNarrow,
                "A wide element is 2 or 3 narrow modules wide.");
    }
}
