namespace Garrarix.Pdf.Objects;

/// <summary>
/// The edit clock of the object model. Every change to a dictionary or array takes the next
/// tick as its <c>Stamp</c>, so a reader that remembers the tick it read at can later tell
/// whether anything under a value changed since.
/// </summary>
public static class PdfEditStamp
{
    private static long _current;
    private static long _watched;

    /// <summary>The newest tick handed out so far.</summary>
    public static long Current => Volatile.Read(ref _current);

    /// <summary>The count of edits made so far; it moves whenever any container changes.</summary>
    public static long Edits => Volatile.Read(ref _current);

    /// <summary>The newest tick a reader said it read at.</summary>
    internal static long Watched => Volatile.Read(ref _watched);

    /// <summary>Records that a reader read the model at <paramref name="stamp"/>.</summary>
    public static void Watch(long stamp)
    {
        long seen;
        while ((seen = Volatile.Read(ref _watched)) < stamp && Interlocked.CompareExchange(ref _watched, stamp, seen) != seen)
        {
        }
    }

    /// <summary>The next tick, for a container that was just changed.</summary>
    internal static long Next() => Interlocked.Increment(ref _current);

    /// <summary>
    /// The newest stamp of <paramref name="value"/> and of the dictionaries and arrays held in it
    /// directly; references are not followed.
    /// </summary>
    public static long Newest(PdfObject? value)
    {
        long newest = 0;
        var stack = new Stack<PdfObject>();
        if (value is not null)
            stack.Push(value);
        var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        while (stack.Count > 0)
        {
            switch (stack.Pop())
            {
                case PdfStream stream:
                    newest = Math.Max(newest, stream.Stamp);
                    stack.Push(stream.Dictionary);
                    break;
                case PdfDictionary dictionary when seen.Add(dictionary):
                    newest = Math.Max(newest, dictionary.Stamp);
                    foreach (var (_, item) in dictionary)
                        if (item is PdfDictionary or PdfArray or PdfStream)
                            stack.Push(item);
                    break;
                case PdfArray array when seen.Add(array):
                    newest = Math.Max(newest, array.Stamp);
                    foreach (var item in array)
                        if (item is PdfDictionary or PdfArray or PdfStream)
                            stack.Push(item);
                    break;
            }
        }
        return newest;
    }
}
