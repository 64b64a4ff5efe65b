using System.Collections;

namespace Garrarix.Pdf.Search;

/// <summary>
/// A range as the one marked stretch of its own snippet: a list holding just that range, so a
/// single range is rendered by the same code as a set of hits.
/// </summary>
internal sealed class PdfTextRangeBody<T> : IReadOnlyList<T> where T : PdfTextRange
{
    private readonly T _range;

    public PdfTextRangeBody(T range) => _range = range;

    public int Count => 1;
    public T this[int index] => index == 0 ? _range : throw new ArgumentOutOfRangeException(nameof(index));

    public IEnumerator<T> GetEnumerator()
    {
        yield return _range;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
