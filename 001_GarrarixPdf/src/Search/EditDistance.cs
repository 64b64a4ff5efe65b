/*
 * Computes an edit distance over three rolling rows of the dynamic-programming table. With ocr
 * set, Confusable makes look-alike substitutions cheap and Pair makes two-to-one merges and splits
 * cheap. Confusable lowercases both characters and tests the one-way IsPair table in both
 * directions, so the relation is symmetric.
 */
namespace Garrarix.Pdf.Search;

/// <summary>OCR-aware edit distance. Ordinary edits and transpositions cost 1;
/// OCR-confusable substitutions and merges/splits (OCR only) cost 0.25, so the
/// suggestion surface tolerates scan noise without changing exact retrieval.</summary>
internal static class EditDistance
{
    private const double Cheap = 0.25;

    /// <summary>Weighted distance, or <paramref name="limit"/> + 1 when it exceeds
    /// <paramref name="limit"/> (the banded early exit that keeps matching local).</summary>
    public static double Compute(
        ReadOnlySpan<char> a, ReadOnlySpan<char> b, double limit, bool ocr)
    {
        // Each OCR merge or split changes the length by one at cost 0.25, so with ocr the length
        // gap may reach limit / 0.25. For example, limit 1 allows a gap of 4 with ocr and only 1
        // without.
        if (Math.Abs(a.Length - b.Length) > (ocr ? limit / Cheap : limit)) return limit + 1;
        int rowWidth = b.Length + 1;
        // Three rows fit on the stack up to 256 columns (768 doubles); wider inputs use the heap.
        Span<double> stack = rowWidth <= 256
            ? stackalloc double[3 * rowWidth] : new double[3 * rowWidth];
        // While row i is filled into current, oldest holds row i - 1 and previous holds row i - 2;
        // previous is read only when i > 1.
        Span<double> previous = stack[..rowWidth];
        Span<double> oldest = stack[rowWidth..(2 * rowWidth)];
        Span<double> current = stack[(2 * rowWidth)..];
        for (int j = 0; j <= b.Length; j++) oldest[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            double rowMinimum = i;
            for (int j = 1; j <= b.Length; j++)
            {
                double substitutionCost = a[i - 1] == b[j - 1] ? 0
                    : ocr && Confusable(a[i - 1], b[j - 1]) ? Cheap : 1;
                double value = Math.Min(Math.Min(oldest[j] + 1, current[j - 1] + 1),
                    oldest[j - 1] + substitutionCost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    value = Math.Min(value, previous[j - 2] + 1);
                if (ocr)
                {
                    // Two characters of a read as one of b, as "rn" against "m": at i = 2, j = 1
                    // this takes previous[0] = 0 plus 0.25.
                    if (i > 1 && Pair(a[i - 2], a[i - 1], b[j - 1]))
                        value = Math.Min(value, previous[j - 1] + Cheap);
                    if (j > 1 && Pair(b[j - 2], b[j - 1], a[i - 1]))
                        value = Math.Min(value, oldest[j - 2] + Cheap);
                }
                current[j] = value;
                rowMinimum = Math.Min(rowMinimum, value);
            }
            // Once every cell in the row exceeds limit, the search stops and returns limit + 1.
            if (rowMinimum > limit) return limit + 1;
            // After the rotation, oldest holds the row just filled, which is why the final result
            // is read from oldest.
            Span<double> rotated = previous;
            previous = oldest;
            oldest = current;
            current = rotated;
        }
        return oldest[b.Length];
    }

    internal static bool Confusable(char x, char y)
    {
        x = char.ToLowerInvariant(x);
        y = char.ToLowerInvariant(y);
        return IsPair(x, y) || IsPair(y, x);
    }

    private static bool IsPair(char x, char y) => x switch
    {
        '0' => y is 'o' or 'd' or 'q',
        'o' => y == 'q',
        '1' => y is 'l' or 'i' or '|' or '!',
        'l' => y is 'i' or '|' or '!',
        'i' => y is '|' or '!',
        '|' => y == '!',
        '5' => y == 's',
        '8' => y == 'b',
        '2' => y == 'z',
        '6' => y is 'b' or 'g',
        'u' => y == 'v',
        'c' => y == 'e',
        _ => false,
    };

    private static bool Pair(char first, char second, char single) =>
        (first == 'r' && (second == 'i' && single == 'n' || second == 'n' && single == 'm'))
        || (first == 'c' && second == 'l' && single == 'd')
        || (first == 'v' && second == 'v' && single == 'w')
        || (first == 'l' && second == 'i' && single == 'h')
        || (first == 'i' && second == 'i' && single == 'u');
}
