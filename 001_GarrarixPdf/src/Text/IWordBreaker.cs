namespace Garrarix.Pdf.Text;

/// <summary>Cuts a run of text written without spaces, as Thai is, into words.</summary>
public interface IWordBreaker
{
    /// <summary>Finds the word boundaries inside a run.</summary>
    /// <param name="text">The run, in a single script.</param>
    /// <param name="breaks">
    /// Receives the boundaries, in ascending order, each the count of characters before it; it is
    /// at least as long as the run.
    /// </param>
    /// <returns>The number of boundaries written.</returns>
    int FindWordBreaks(ReadOnlySpan<char> text, Span<int> breaks);
}
