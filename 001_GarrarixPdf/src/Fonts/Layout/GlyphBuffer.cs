using System.Buffers;

namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>
/// The shaping working buffer: parallel <see cref="GlyphInfo"/> and <see cref="GlyphPos"/> arrays,
/// with a moving gap in the glyph array.
/// </summary>
/// <remarks>
/// When lookups edit the buffer in place, each insertion or removal would otherwise move the remainder.
/// Positions below the gap start are stored as-is; positions at or above it are offset by the gap size.
/// Any span the caller holds is invalid after the next edit.
/// </remarks>
internal sealed class GlyphBuffer(int capacity) : IDisposable
{
    /// <summary>64 times the original length, with a 16K floor.</summary>
    internal const int MinMaxLength = 16384;
    internal const int MaxLengthFactor = 64;

    public int Count { get; private set; }
    /// <summary>
    /// The product is taken in long so it cannot overflow. Capacity 100 gives 6400, which is raised
    /// to 16384, and the result is capped at 0x3FFFFFFF. The buffer only reports this limit through
    /// CanGrow.
    /// </summary>
    public int MaxLength { get; } = (int)Math.Min(0x3FFFFFFF, Math.Max(MinMaxLength, (long)capacity * MaxLengthFactor));

    /// <summary>The number of glyphs moved by shifting the gap.</summary>
    internal long Moves { get; private set; }

    /// <summary>
    /// long arithmetic keeps Count + delta from overflowing when delta is near int.MaxValue.
    /// </summary>
    public bool CanGrow(int delta) => (long)Count + delta <= MaxLength;
    /// <summary>
    /// The pool may return a longer array than requested, and the extra slots widen the gap because
    /// GapSize uses the array length.
    /// </summary>
    private GlyphInfo[] _info = Rent<GlyphInfo>(Math.Max(capacity, 4));
    private GlyphPos[] _pos = Rent<GlyphPos>(Math.Max(capacity, 4));
    private int _gapStart;

    /// <summary>
    /// The next ligature id to hand out; ids wrap around to 1 after <see cref="int.MaxValue"/>.
    /// </summary>
    private int _nextLigatureId = 1;
    public int NewLigatureId()
    {
        int id = _nextLigatureId;
        // 0 is skipped on wraparound because ReplaceWithMany treats LigatureId 0 as not part of a
        // ligature.
        _nextLigatureId = id == int.MaxValue ? 1 : id + 1;
        return id;
    }

    public Span<GlyphInfo> Info
    {
        // Reading Info or Pos copies every glyph after the gap to close it, and Moves counts those
        // copies.
        get { CloseGap(); return _info.AsSpan(0, Count); }
    }

    public Span<GlyphPos> Pos
    {
        get { CloseGap(); return _pos.AsSpan(0, Count); }
    }

    /// <summary>The number of unused slots; positions at or above the gap start are offset by it.</summary>
    private int GapSize => _info.Length - Count;
    /// <summary>
    /// With array length 8, Count 5 and gap start 2, the gap size is 3, so index 1 maps to slot 1
    /// and index 2 maps to slot 5.
    /// </summary>
    public ref GlyphInfo this[int index] => ref _info[index < _gapStart ? index : index + GapSize];

    public void Add(GlyphInfo info)
    {
        EnsureCapacity(Count + 1);
        CloseGap();
        _info[Count++] = info;
        _gapStart = Count;
    }

    /// <summary>
    /// Replaces the glyph at <paramref name="index"/> with <paramref name="glyphs"/> from one
    /// multiple substitution, copying the rest of its state to each new glyph.
    /// </summary>
    public void ReplaceWithMany(int index, ReadOnlySpan<int> glyphs)
    {
        // The template is taken by value before the gap moves, so each new glyph starts from the
        // original state.
        GlyphInfo template = this[index];
        int growth = glyphs.Length - 1;
        if (growth > 0) EnsureCapacity(Count + growth);

        // Moving the gap to just after index keeps index below the gap and opens free slots right
        // behind it. A one-for-one replacement moves nothing.
        if (growth != 0) MoveGap(index + 1);
        // An empty glyphs span deletes the glyph: lowering the gap start to index swallows its
        // slot.
        if (growth < 0) { _gapStart = index; Count--; return; }

        // Replacing the glyph at index 4 with three glyphs moves the gap to 5 and takes slots 5
        // and 6 from it. The gap start becomes 7, and slots 4-6 are written.
        _gapStart += growth;
        Count += growth;
        for (int i = 0; i < glyphs.Length; i++)
        {
            GlyphInfo glyph = template;
            glyph.Glyph = glyphs[i];
            // A single-glyph replacement keeps the template's LigatureComponent.
            if (glyphs.Length > 1)
            {
                // Number the components unless the glyph already belongs to a ligature.
                glyph.LigatureComponent = template.LigatureId != 0 ? template.LigatureComponent : i + 1;
            }
            this[index + i] = glyph;
        }
    }

    /// <summary>Removes the glyph at <paramref name="index"/>.</summary>
    public void RemoveAt(int index)
    {
        // With the gap right after index, lowering the gap start by one adds that slot to the gap
        // without copying anything else.
        MoveGap(index + 1);
        _gapStart = index;
        Count--;
    }

    /// <summary>Drops every glyph from <paramref name="count"/> on.</summary>
    public void Truncate(int count)
    {
        CloseGap();
        // Counts below 0 become 0, and counts above Count change nothing.
        Count = Math.Clamp(count, 0, Count);
        _gapStart = Count;
    }

    /// <summary>
    /// Extends the <paramref name="start"/>..<paramref name="end"/> range over neighbouring glyphs that
    /// share a cluster at either edge, then gives the whole range its smallest cluster value.
    /// </summary>
    public void MergeClusters(int start, int end)
    {
        // Ranges of fewer than two glyphs are left alone, even when their neighbours share a
        // cluster.
        if (end - start < 2) return;

        while (end < Count && this[end].Cluster == this[end - 1].Cluster) end++;
        while (start > 0 && this[start - 1].Cluster == this[start].Cluster) start--;

        int cluster = int.MaxValue;
        for (int i = start; i < end; i++) cluster = Math.Min(cluster, this[i].Cluster);
        for (int i = start; i < end; i++) this[i].Cluster = cluster;
    }

    /// <summary>Resets positions and advances for a fresh positioning pass.</summary>
    public void ClearPositions()
    {
        CloseGap();
        // _pos is indexed without a gap and MoveGap never moves it, so positions line up with
        // glyphs only while the gap is closed.
        if (_pos.Length < Count)
        {
            Return(_pos);
            _pos = Rent<GlyphPos>(_info.Length);
        }
        // Every slot up to Count starts with AttachTo -1 and all other fields at their defaults.
        for (int i = 0; i < Count; i++) _pos[i] = new GlyphPos { AttachTo = -1 };
    }

    /// <summary>Closes the gap at the current write position, so that <see cref="Info"/> spans every glyph.</summary>
    private void CloseGap() => MoveGap(Count);

    private void MoveGap(int index)
    {
        int gap = GapSize;
        // Moving the gap left shifts the glyphs between index and the gap start up by the gap
        // size. Moving it right pulls the glyphs after the gap down. Moves counts each glyph
        // copied.
        if (index < _gapStart)
        {
            Array.Copy(_info, index, _info, index + gap, _gapStart - index);
            Moves += _gapStart - index;
        }
        else if (index > _gapStart)
        {
            Array.Copy(_info, _gapStart + gap, _info, _gapStart, index - _gapStart);
            Moves += index - _gapStart;
        }
        _gapStart = index;
    }

    private void EnsureCapacity(int capacity)
    {
        if (capacity <= _info.Length) return;

        // Grow to at least double the current size, so a long run of small insertions does not
        // copy the buffer on every one of them.
        var info = Rent<GlyphInfo>(Math.Max(capacity, _info.Length * 2));
        int gap = info.Length;

        // The head stays at the start and the tail goes to the end of the new array, so the gap
        // start is unchanged and the gap grows by the added length.
        int tail = Count - _gapStart;
        Array.Copy(_info, 0, info, 0, _gapStart);
        Array.Copy(_info, _info.Length - tail, info, gap - tail, tail);
        Return(_info);
        _info = info;

        var pos = Rent<GlyphPos>(gap);
        // Positions are copied in plain order because _pos holds no gap.
        _pos.AsSpan(0, Math.Min(_pos.Length, gap)).CopyTo(pos);
        Return(_pos);
        _pos = pos;
    }

    public void Dispose()
    {
        Return(_info);
        Return(_pos);
        // The empty arrays are never returned to the pool, so a second Dispose returns nothing
        // again.
        _info = [];
        _pos = [];
        Count = 0;
        _gapStart = 0;
    }

    // Only arrays of up to 64K elements go back to the pool; larger ones are left to the garbage collector.
    private const int MaxPooledLength = 1 << 16;

    private static T[] Rent<T>(int length)
    {
        var array = ArrayPool<T>.Shared.Rent(length);
        // Pooled arrays can hold data from earlier renters, so the whole array is cleared,
        // including slots past the requested length.
        Array.Clear(array);
        return array;
    }

    private static void Return<T>(T[] array)
    {
        // Arrays over 65536 elements and the empty arrays left by Dispose are not returned.
        if (array.Length is > 0 and <= MaxPooledLength) ArrayPool<T>.Shared.Return(array);
    }
}
