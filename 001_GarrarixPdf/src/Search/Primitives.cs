/*
 * Index helpers for search: a half-open span, and a code-point view of a string that records where
 * each code point starts in UTF-16.
 */
namespace Garrarix.Pdf.Search;

/// <summary>Half-open [Start, End) index range used throughout the search core.</summary>
internal readonly record struct TextSpan(int Start, int End)
{
    public int Length => End - Start;
    public bool Contains(int index) => index >= Start && index < End;
}

/// <summary>Code-point array with a parallel mapping to original UTF-16 offsets.</summary>
internal readonly struct CodePoints
{
    public CodePoints(string text)
    {
        // Both arrays are sized to the UTF-16 length, so surrogate pairs leave an unused tail and
        // Count gives the valid length. For example, "a😀b" gives Offsets 0, 1, 3 and Count 3.
        var values = new int[text.Length];
        var offsets = new int[text.Length];
        int count = 0;
        for (int index = 0; index < text.Length; index++)
        {
            offsets[count] = index;
            // An unpaired surrogate is kept as a value of its own.
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                values[count++] = char.ConvertToUtf32(text[index], text[index + 1]);
                index++;
            }
            else values[count++] = text[index];
        }
        Values = values;
        Offsets = offsets;
        Count = count;
    }

    public int[] Values { get; }
    public int[] Offsets { get; }
    public int Count { get; }
}
