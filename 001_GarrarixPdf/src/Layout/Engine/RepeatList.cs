namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Measured heights per line where the last value repeats over many consecutive lines,
/// kept as a prefix plus the repeated value and its count rather than one entry per line.
/// </summary>
internal sealed class RepeatList : IReadOnlyList<double>
{
    private RepeatList(IReadOnlyList<double> prefix, double value, int repeat)
    {
        _prefix = prefix;
        _value = value;
        _repeat = repeat;
    }

    private readonly IReadOnlyList<double> _prefix;
    private readonly double _value;
    /// <summary>
    /// At least one, since each run starts at one in Append and only grows from there.
    /// </summary>
    private readonly int _repeat;

    /// <summary>
    /// Count is the prefix plus the run, e.g. 3 prefix heights and a run of 5 give 8 lines.
    /// </summary>
    public int Count => _prefix.Count + _repeat;

    public double this[int index]
    {
        get
        {
            // Negative indices fall into this branch and are left to the prefix list.
            if (index < _prefix.Count)
            {
                return _prefix[index];
            }

            // Indices 3 to 7 in the example all return the one stored value.
            if (index >= Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _value;
        }
    }

    /// <summary>
    /// The list with one more height: the run grows when the value repeats the run's own
    /// value; otherwise a new run of one follows the list so far.
    /// </summary>
    public static IReadOnlyList<double> Append(IReadOnlyList<double> list, double value)
        => list is RepeatList run
            ? run._value.Equals(value)
                ? new RepeatList(run._prefix, value, run._repeat + 1)
                : new RepeatList(new ReadOnlyArray<double>(list.ToArray()), value, 1)
            : new RepeatList(list, value, 1);

    public IEnumerator<double> GetEnumerator()
    {
        for (var index = 0; index < Count; index++)
        {
            yield return this[index];
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();
}
