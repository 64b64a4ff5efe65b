namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>A set of closed ranges of numbers, each with a value, looked up by number.</summary>
sealed class RangeLookup<T>
{
    /// <summary>The number of ranges added.</summary>
    public int Count { get; private set; }

    /// <summary>
    /// A range with high below low is ignored and not counted.
    /// </summary>
    public void Add(long low, long high, T value)
    {
        if (high < low) return;
        _pending.Add((low, high, value));
        Count++;
        Volatile.Write(ref _table, null);                 // a late addition rebuilds the table at the next lookup
    }

    /// <summary>The value of the first range added that holds the key, and whether one does.</summary>
    public bool TryFind(long key, out T value)
    {
        // Before any Add the table is the empty one, so nothing is built. After an Add the table
        // is null, and the lookup builds it.
        Table table = Volatile.Read(in _table) ?? Build();
        int low = 0, high = table.Lows.Length - 1;
        while (low <= high)
        {
            int mid = (low + high) >>> 1;
            if (key < table.Lows[mid]) { high = mid - 1; continue; }
            if (key > table.Highs[mid]) { low = mid + 1; continue; }
            value = table.Values[mid];
            return true;
        }
        value = default!;
        return false;
    }

    // A sweep over the ends of the ranges; where ranges overlap the earliest-added one wins.
    // The segments are inclusive ends, so a range ending one short of 2^32 doesn't wrap around.
    private Table Build()
    {
        var entries = _pending;
        // A range closes at High + 1. [0,10]→A and [5,20]→B give edges 0, 5, 11, 21 and segments
        // [0,10]→A, [11,20]→B.
        var edges = new List<(long At, bool Opens, int Range)>(entries.Count * 2);
        for (int i = 0; i < entries.Count; i++)
        {
            edges.Add((entries[i].Low, true, i));
            edges.Add((entries[i].High + 1, false, i));
        }
        // The sort is not stable, but all edges at one point are applied before a winner is
        // picked.
        edges.Sort(static (a, b) => a.At.CompareTo(b.At));

        // The index is the priority, so the earliest-added open range is on top. A closed range is
        // dropped only once it reaches the top.
        var open = new PriorityQueue<int, int>();          // the indices of the ranges covering the sweep point
        var closed = new bool[entries.Count];
        var lows = new List<long>();
        var highs = new List<long>();
        var values = new List<T>();
        int e = 0;
        while (e < edges.Count)
        {
            long at = edges[e].At;
            for (; e < edges.Count && edges[e].At == at; e++)
                if (edges[e].Opens) open.Enqueue(edges[e].Range, edges[e].Range);
                else closed[edges[e].Range] = true;
            while (open.TryPeek(out int top, out _) && closed[top]) open.Dequeue();
            if (e < edges.Count && open.TryPeek(out int winner, out _))
            {
                long end = edges[e].At - 1;
                // Touching segments with equal values merge, even when they come from different
                // ranges.
                if (values.Count > 0 && highs[^1] == at - 1 && Equals(values[^1], entries[winner].Value))
                    highs[^1] = end;
                else { lows.Add(at); highs.Add(end); values.Add(entries[winner].Value); }
            }
        }
        var result = new Table([.. lows], [.. highs], [.. values]);
        Volatile.Write(ref _table, result);
        return result;
    }

    private sealed class Table(long[] lows, long[] highs, T[] values)
    {
        public static readonly Table Empty = new([], [], new T[0]);
        public long[] Lows { get; } = lows;
        public long[] Highs { get; } = highs;
        public T[] Values { get; } = values;
    }

    private readonly List<(long Low, long High, T Value)> _pending = [];
    private Table _table = Table.Empty;
}
