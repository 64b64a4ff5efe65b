namespace Garrarix.Pdf.Text;

/// <summary>Finds the points at which a word may be hyphenated.</summary>
public interface IHyphenator
{
    /// <summary>Finds the hyphenation points of a word.</summary>
    /// <param name="word">The word, without surrounding spaces or punctuation.</param>
    /// <param name="points">
    /// Receives the points, in ascending order, each the count of characters before it; it is at
    /// least as long as the word.
    /// </param>
    /// <returns>The number of points written.</returns>
    int Hyphenate(ReadOnlySpan<char> word, Span<int> points);
}
