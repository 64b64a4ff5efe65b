/*
 * Runs OpenType layout lookups from one GSUB or GPOS table over a glyph buffer, replacing glyphs
 * or adjusting their positions and attachments in place. Apply sets the mask, value and auto-ZWJ
 * state for each lookup reference, and ApplyLookup walks the buffer, handing each eligible
 * position to ApplyAt. ApplyAt tries the lookup's subtables in order and dispatches them by type.
 * Skip, Step and StepMatch decide which glyphs take part according to the current lookup flags,
 * mask and default-ignorable flags. These per-lookup fields are shared state that nested
 * contextual lookups must save and restore. Subtable attempts, forward steps and nested records
 * are charged against an operation and move budget, so runaway fonts end in an exception.
 */
using System.Numerics;
using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Layout;

// Applies ordered GSUB/GPOS lookups to a glyph buffer.
internal sealed partial class OtlApplier
{
    // lookupFlags option bits (ISO 14496-22 Section 7.1)
    private const int RightToLeftFlag = 1;
    private const int IgnoreBaseGlyphs = 1 << 1;
    private const int IgnoreLigatures = 1 << 2;
    private const int IgnoreMarks = 1 << 3;
    /// <summary>
    /// When set, a 16-bit mark filtering set index follows the subtable offset array in the lookup
    /// table, and Skip uses it in place of the mark attachment class test.
    /// </summary>
    private const int UseMarkFilteringSet = 1 << 4;

    /// <summary>
    /// Bounds the stackalloc'd position arrays, the number of ligature components and input glyphs
    /// matched, and the depth of ReverseCursiveChain; a longer rule or ligature never matches.
    /// </summary>
    private const int MaxContextLength = 64;
    /// <summary>
    /// Depth at which ApplyRecords stops running nested lookups; a rule matched at that depth still
    /// consumes its input region but changes nothing.
    /// </summary>
    private const int MaxNesting = 8;

    // Lower bound of the operation budget, however short the buffer is.
    private const int MaxOperations = 1 << 20;

    // Operations charged per buffer position: enough for a nested lookup applied at every
    // context of every position without tripping on a legitimate font.
    private const int OperationsPerGlyph = 4096;

    // A pathological sequence of Multiple substitutions can insert one glyph per operation
    // while leaving the glyph count under every other limit; halt once the aggregate
    // repositioning work is implausibly large for the input.
    private const int MovesPerOperation = 16;

    // GlyphPos.AttachKind values.
    private const int AttachMark = 1;
    private const int AttachCursive = 2;

    private readonly OtlTable _table;
    private readonly GdefTable? _gdef;
    private readonly GlyphBuffer _buffer;
    /// <summary>
    /// Variation coordinates handed to the variation store; when empty, device and variation
    /// offsets in value records and anchors contribute nothing.
    /// </summary>
    private readonly int[] _coords;
    /// <summary>
    /// Maps a glyph ID to its glyph class and mark attachment class; SetGlyph calls it for every
    /// substituted glyph.
    /// </summary>
    private readonly Func<int, (int Class, int MarkClass)> _classify;
    /// <summary>
    /// Glyph IDs at or above this count are replaced by glyph 0 in SetGlyph.
    /// </summary>
    private readonly int _glyphCount;
    private readonly long _operationBudget;
    private readonly long _moveBudget;
    private readonly bool _vertical;
    private readonly bool _rightToLeft;
    private long _operations;
    /// <summary>
    /// Lookup flag word and mark filtering set index of the lookup being applied; the mark
    /// attachment class sits in the high byte of the flag. ApplyRecords and MarkToMark overwrite
    /// these temporarily and restore them.
    /// </summary>
    private int _flag, _markSet;
    /// <summary>
    /// Selects which buffer glyphs the current lookup may start at or match as input; _value and
    /// _autoZwj come from the same LookupRef.
    /// </summary>
    private ulong _mask;
    private int _value;
    private bool _autoZwj = true;
    /// <summary>
    /// Cache for FindBase: the base found last and the position up to which the search has already
    /// run. ApplyLookup resets both for every lookup.
    /// </summary>
    private int _lastBase = -1, _lastBaseUntil;

    public OtlApplier(OtlTable table, GdefTable? gdef, GlyphBuffer buffer, int[] coords,
        Func<int, (int Class, int MarkClass)> classify, int glyphCount, bool vertical = false, bool rightToLeft = false)
    {
        _vertical = vertical;
        _rightToLeft = rightToLeft;
        _glyphCount = glyphCount;
        _table = table;
        _gdef = gdef;
        _buffer = buffer;
        _coords = coords;
        _classify = classify;
        // The budget scales with the buffer: 100 glyphs give 409,600, below the floor, so the
        // budget is 1,048,576 operations; 1,000 glyphs give 4,096,000. The long cast keeps the
        // product from overflowing int.
        _operationBudget = Math.Max(MaxOperations, buffer.Count * (long)OperationsPerGlyph);
        // Moves made before this applier started are added, so only moves made by these lookups
        // count; with the floor budget that allows 16,777,216 more.
        _moveBudget = buffer.Moves + _operationBudget * MovesPerOperation;
    }

    private void Charge()
    {
        // Called at each forward buffer step, subtable attempt and nested record; exceeding either
        // the operation count or the move budget aborts the layout with an exception.
        if (++_operations > _operationBudget || _buffer.Moves > _moveBudget)
            throw new InvalidDataException("The font's layout lookups do not terminate.");
    }

    /// <summary>
    /// Offsets in this class are byte offsets into this span, read as big-endian values.
    /// </summary>
    private ReadOnlySpan<byte> Data => _table.Data.Span;

    // Applies a lookup group to the whole buffer (all lookups of one feature or of the main
    // pass), each with its own mask and value.
    public void Apply(ReadOnlySpan<LookupRef> lookups)
    {
        // Lookups run strictly in the given order, each over the whole buffer, so a later lookup
        // sees the glyphs produced by earlier ones.
        foreach (var r in lookups)
        {
            _mask = r.Mask;
            _value = r.Value;
            _autoZwj = r.AutoZwj;
            ApplyLookup(r.Index);
        }
    }

    private void ApplyLookup(int index)
    {
        var data = Data;
        // Lookup table header: lookupType, lookupFlag, subTableCount, then the subtable offsets;
        // the mark filtering set index, when flagged, follows the last offset. With 3 subtables it
        // is read at lookup + 12.
        int lookup = _table.LookupOffset(index);
        ushort type = BigEndian.U16(data, lookup);
        ushort flag = BigEndian.U16(data, lookup + 2);
        ushort subCount = BigEndian.U16(data, lookup + 4);
        int markSet = (flag & UseMarkFilteringSet) != 0
            ? BigEndian.U16(data, lookup + 6 + 2 * subCount) : 0;
        _flag = flag; _markSet = markSet;
        // The FindBase cache is only valid within one lookup, since the flags and mask that decide
        // which glyph counts as a base change between lookups.
        _lastBase = -1; _lastBaseUntil = 0;

        // Extension lookups are resolved to the type of their first subtable only to choose
        // between the reverse and forward passes; ApplyAt still unwraps each subtable itself.
        int type2 = ResolveType(type, lookup, subCount);
        if (!_table.IsGpos && type2 == 8)
        {
            // Reverse chains never change indices, so a single right-to-left pass suffices.
            for (int i = _buffer.Count - 1; i >= 0; i--)
                if ((_buffer[i].Mask & _mask) != 0 && !Skip(i))
                    ApplyAt(type, lookup, subCount, i, 0);
            return;
        }
        // The loop condition reads the live Count, which substitutions can raise or lower while
        // the loop runs.
        for (int i = 0; i < _buffer.Count;)
        {
            Charge();
            if ((_buffer[i].Mask & _mask) != 0 && !Skip(i))
            {
                int next = ApplyAt(type, lookup, subCount, i, 0);
                // A subtable returns where matching should resume. Taking at least i + 1 keeps the
                // loop moving even if a result points back at i. For example, PairPos can return
                // the second glyph so that glyph starts the next pair.
                if (next >= 0) { i = Math.Max(next, i + 1); continue; }
            }
            // Positions outside the mask, positions skipped by the flags, and positions where no
            // subtable applied all advance by one.
            i++;
        }
    }

    private int ResolveType(int type, int lookupOffset, int subtableCount)
    {
        int extension = _table.IsGpos ? OtlTypes.PosExtension : OtlTypes.SubstExtension;
        // Non-extension types, and extension lookups with no subtables, are returned unchanged.
        if (type != extension || subtableCount == 0) return type;
        var data = Data;
        // The extension subtable stores its format at +0 and the wrapped lookup type at +2.
        int sub = lookupOffset + BigEndian.U16(data, lookupOffset + 6);
        return BigEndian.U16(data, sub + 2);
    }

    // Tries every subtable until one applies at i.
    // Returns the index to resume at, or -1 when nothing applied.
    private int ApplyAt(int type, int lookupOffset, int subtableCount, int i, int depth)
    {
        var data = Data;
        // The first subtable that applies wins; later subtables are not tried at this position.
        for (int n = 0; n < subtableCount; n++)
        {
            Charge();
            int sub = lookupOffset + BigEndian.U16(data, lookupOffset + 6 + 2 * n);
            int t = type;
            // Extension subtables carry the real type at +2 and a 32-bit offset at +4 relative to
            // the extension subtable, so sub moves to the wrapped subtable before dispatch.
            if (type == (_table.IsGpos ? OtlTypes.PosExtension : OtlTypes.SubstExtension))
            {
                t = BigEndian.U16(data, sub + 2);
                sub += BigEndian.Offset32(data, sub + 4);
            }
            // depth is passed through so contextual subtables can limit nesting.
            int result = _table.IsGpos
                ? ApplyGpos(t, sub, i, depth)
                : ApplyGsub(t, sub, i, depth);
            if (result >= 0) return result;
        }
        return -1;
    }

    // -------------------------------------------------------------------------------- skipping

    private bool Skip(int index)
    {
        // Decides only by lookup flags; mask and default-ignorable handling live in Step,
        // StepMatch and the apply loops.
        ref var info = ref _buffer[index];
        int cls = info.GlyphClass;
        if (cls == OtlGlyphClass.Mark)
        {
            if ((_flag & IgnoreMarks) != 0) return true;
            if ((_flag & UseMarkFilteringSet) != 0)
                return _gdef is null || !_gdef.InMarkSet(_markSet, info.Glyph);
            // Without a filtering set, the high byte of the flag is a mark attachment class. Flag
            // 0x0300 skips every mark whose MarkAttachClass is not 3, while 0 accepts every mark.
            int markClass = _flag >> 8;
            return markClass != 0 && info.MarkAttachClass != markClass;
        }
        // Base and ligature glyphs are skipped only by their own ignore bit; other classes,
        // including unclassified glyphs, are never skipped here.
        return cls switch
        {
            OtlGlyphClass.Base => (_flag & IgnoreBaseGlyphs) != 0,
            OtlGlyphClass.Ligature => (_flag & IgnoreLigatures) != 0,
            _ => false,
        };
    }

    // Whether a default-ignorable glyph may be passed over: never once substituted, ZWNJ only
    // in context or for GPOS, ZWJ only in context or with auto-ZWJ, hidden ones only for GPOS.
    private bool MaySkipIgnorable(int index, bool context)
    {
        var flags = _buffer[index].Flags;
        // Glyphs that are not default-ignorable, or that a substitution has already replaced,
        // always take part in matching.
        if ((flags & GlyphFlags.Ignorable) == 0 || (flags & GlyphFlags.Substituted) != 0)
            return false;
        bool gpos = _table.IsGpos;
        if (!gpos && !context && (flags & GlyphFlags.Zwnj) != 0) return false;
        if (!context && !_autoZwj && (flags & GlyphFlags.Zwj) != 0) return false;
        // After the ZWNJ and ZWJ checks, GSUB still refuses to pass over hidden glyphs.
        return gpos || (flags & GlyphFlags.Hidden) == 0;
    }

    // Next applicable input position after index (step ±1); skippable ignorables are passed over.
    private int Step(int index, int step)
    {
        // Scans one glyph at a time in either direction and returns -1 at the buffer ends.
        for (int i = index + step; i >= 0 && i < _buffer.Count; i += step)
        {
            if (Skip(i)) continue;
            bool inMask = (_buffer[i].Mask & _mask) != 0;
            bool ignorable = MaySkipIgnorable(i, false);
            // A glyph outside the current mask that cannot be passed over blocks the search
            // instead of being stepped across, so PairPos and Cursive never pair across it.
            if (!inMask && !ignorable) return -1;
            // Ignorable glyphs are passed over even when they are in the mask, so this never
            // returns one.
            if (ignorable) continue;
            return i;
        }
        return -1;
    }

    // Next position for a context glyph ID (backtrack/input/lookahead), where the caller has
    // already established that the glyph may participate; residual ignorables are skipped.
    private int StepMatch(int index, int step, bool context, int value, MatchKind kind, int baseOffset)
    {
        for (int i = index + step; i >= 0 && i < _buffer.Count; i += step)
        {
            if (Skip(i)) continue;
            // Backtrack and lookahead (context true) may match glyphs outside the mask, but input
            // glyphs must be in it. Matching is tested before ignorability, so an ignorable glyph
            // that matches the expected value is taken as the match.
            if ((context || (_buffer[i].Mask & _mask) != 0) && Matches(i, value, kind, baseOffset))
                return i;
            // A glyph that fails to match and cannot be passed over ends the search with -1.
            if (MaySkipIgnorable(i, context)) continue;
            return -1;
        }
        return -1;
    }

    private void SetGlyph(int index, int glyph)
    {
        // Out-of-range output glyph IDs become glyph 0 rather than pointing past the font's
        // glyphs.
        if (glyph >= _glyphCount) glyph = 0;
        ref var info = ref _buffer[index];
        info.Glyph = glyph;
        // Marking the glyph as substituted makes MaySkipIgnorable refuse to pass over it in later
        // lookups.
        info.Flags |= GlyphFlags.Substituted;
        var (cls, mark) = _classify(glyph);
        // An unclassified glyph keeps the class it had before.
        if (cls != OtlGlyphClass.Unclassified) info.GlyphClass = cls;
        // The mark attachment class is replaced even when the glyph class is kept.
        info.MarkAttachClass = mark;
    }

    // ------------------------------------------------------------------------------- GSUB type 4

    private int Ligature(int sub, int i)
    {
        var data = Data;
        // LigatureSubst format 1: coverage offset at +2, ligature set count at +4, set offsets
        // from +6. A coverage index past the set count does not match.
        int coverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), _buffer[i].Glyph);
        if (coverage < 0 || coverage >= BigEndian.U16(data, sub + 4)) return -1;
        int set = sub + BigEndian.U16(data, sub + 6 + 2 * coverage);
        ushort count = BigEndian.U16(data, set);
        // Indices of the matched components, with glyphs skipped between them left in place; only
        // the first compCount entries are used.
        Span<int> positions = stackalloc int[MaxContextLength];
        // Ligatures in a set are tried in font order and the first whose components all follow
        // wins. So a longer ligature listed after a shorter one with the same start never applies.
        for (int l = 0; l < count; l++)
        {
            int lig = set + BigEndian.U16(data, set + 2 + 2 * l);
            ushort ligGlyph = BigEndian.U16(data, lig);
            ushort compCount = BigEndian.U16(data, lig + 2);
            // A count above MaxContextLength would overflow positions; a count of 1 simply
            // replaces the glyph at i.
            if (compCount == 0 || compCount > MaxContextLength) continue;
            positions[0] = i;
            bool match = true;
            int j = i;
            for (int c = 1; c < compCount; c++)
            {
                // The component array holds compCount - 1 glyph IDs, since the first component is
                // the covered glyph itself.
                int target = BigEndian.U16(data, lig + 4 + 2 * (c - 1));
                j = StepMatch(j, 1, false, target, MatchKind.Glyph, 0);
                // Each component must follow the previous one via StepMatch, and MayJoinComponents
                // must allow it to join the first glyph.
                if (j < 0 || !MayJoinComponents(i, j)) { match = false; break; }
                positions[c] = j;
            }
            if (!match) continue;
            MakeLigature(positions[..compCount], ligGlyph);
            // The ligature now sits at i, so matching resumes right after it.
            return i + 1;
        }
        return -1;
    }

    // Components of one ligature set continue joining, but two different ligatures already
    // joined together do not (otherwise "fi" and "ffl" would merge into one object).
    private bool MayJoinComponents(int first, int other)
    {
        var a = _buffer[first];
        var b = _buffer[other];
        // The first glyph carries a non-zero ligature id and component, as glyphs renumbered into
        // an earlier ligature do. It joins another glyph of the same component directly. Otherwise
        // the code walks back while the id matches to the group's ligature glyph (component 0),
        // and the join is allowed only if the current flags skip that glyph.
        if (a.LigatureId != 0 && a.LigatureComponent != 0)
        {
            if (a.LigatureId == b.LigatureId && a.LigatureComponent == b.LigatureComponent)
                return true;
            for (int c = first - 1; c >= 0 && _buffer[c].LigatureId == a.LigatureId; c--)
                if (_buffer[c].LigatureComponent == 0) return Skip(c);
            return false;
        }
        // Otherwise the other glyph must be free of any ligature, be a ligature glyph itself
        // (component 0), or share the first glyph's ligature id.
        return b.LigatureId == 0 || b.LigatureComponent == 0 || b.LigatureId == a.LigatureId;
    }

    // A ligature counts as the components it was made of.
    private int ComponentsOf(int index)
    {
        // An ffi ligature with ComponentCount 3 counts as 3 when it becomes a component of a
        // further ligature; a ligature with ComponentCount 0 or any other glyph counts as 1.
        ref var info = ref _buffer[index];
        return info.GlyphClass == OtlGlyphClass.Ligature && info.ComponentCount > 0
            ? info.ComponentCount : 1;
    }

    private void MakeLigature(ReadOnlySpan<int> positions, int ligGlyph)
    {
        int first = positions[0];
        int last = positions[^1];
        // Clusters are merged over the half-open range first to last + 1, so glyphs skipped
        // between components join the ligature's cluster too.
        _buffer.MergeClusters(first, last + 1);
        int firstClass = _buffer[first].GlyphClass;
        // baseLigature means a base followed only by marks; mark means every component is a mark.
        // Only other combinations get a fresh ligature id and have surrounding glyphs renumbered.
        bool baseLigature = firstClass == OtlGlyphClass.Base;
        bool mark = firstClass == OtlGlyphClass.Mark;
        int components = 0;
        foreach (int p in positions)
        {
            components += ComponentsOf(p);
            // The result stays a mark only when every component is a mark.
            if (_buffer[p].GlyphClass != OtlGlyphClass.Mark) mark = false;
        }
        for (int k = 1; k < positions.Length; k++)
            if (_buffer[positions[k]].GlyphClass != OtlGlyphClass.Mark) { baseLigature = false; break; }
        bool multiplied = !baseLigature && !mark;
        int ligatureId = multiplied ? _buffer.NewLigatureId() : 0;
        // previousId and previousComponents describe the most recent component passed.
        // componentTotal is the running component count, used to number skipped glyphs against the
        // component they follow.
        int previousId = _buffer[first].LigatureId;
        int previousComponents = ComponentsOf(first);
        int componentTotal = previousComponents;
        int nextPosition = 1;
        for (int pos = first + 1; pos <= last; pos++)
        {
            if (nextPosition < positions.Length && pos == positions[nextPosition])
            {
                previousId = _buffer[pos].LigatureId;
                previousComponents = ComponentsOf(pos);
                componentTotal += previousComponents;
                nextPosition++;
            }
            else if (multiplied)
            {
                // A skipped glyph between components joins the new ligature and is numbered within
                // the preceding component. Example: lam, a mark, alef, each one component. At the
                // mark, previousComponents is 1 and componentTotal is 1, so its component 0 is
                // clamped to 1, giving 1 - 1 + 1 = 1, the lam's component.
                int comp = _buffer[pos].LigatureComponent;
                if (comp == 0 || comp > previousComponents) comp = previousComponents;
                _buffer[pos].LigatureId = ligatureId;
                _buffer[pos].LigatureComponent = componentTotal - previousComponents + comp;
            }
        }
        // Glyphs directly after the last component that still carry its old ligature id belonged
        // to it, so they are renumbered into the new ligature. Example: if the last component is a
        // 2-component ligature and componentTotal is 3, a trailing glyph on its component 2
        // becomes 3 - 2 + 2 = 3.
        if (!mark && previousId != 0)
        {
            for (int pos = last + 1; pos < _buffer.Count; pos++)
            {
                ref var info = ref _buffer[pos];
                // Stops at the first glyph of another ligature or at a ligature glyph itself.
                if (info.LigatureId != previousId || info.LigatureComponent == 0) break;
                info.LigatureComponent = componentTotal - previousComponents
                    + Math.Min(info.LigatureComponent, previousComponents);
                info.LigatureId = ligatureId;
            }
        }
        // Components are removed from the highest index down so the indices still to be removed
        // stay valid; the first position survives and receives the ligature glyph.
        for (int k = positions.Length - 1; k >= 1; k--) _buffer.RemoveAt(positions[k]);
        // SetGlyph runs after the removals. The merged glyph's id and component are then set so it
        // stands as the ligature glyph (component 0) of its new id.
        SetGlyph(first, ligGlyph);
        ref var mergeInfo = ref _buffer[first];
        mergeInfo.LigatureId = ligatureId;
        mergeInfo.LigatureComponent = 0;
        // ComponentCount is recorded only for composed ligatures; for base-plus-mark or all-mark
        // results, ComponentsOf counts the glyph as one.
        mergeInfo.ComponentCount = multiplied ? components : 0;
        // Without GDEF glyph classes a composed ligature is classed as a ligature.
        if (multiplied && (_gdef is null || !_gdef.HasGlyphClasses))
            mergeInfo.GlyphClass = OtlGlyphClass.Ligature;
    }

    // ------------------------------------------------------------------------------- GSUB type 8

    private int ReverseChain(int sub, int i)
    {
        var data = Data;
        // ReverseChainSingleSubst format 1 layout: coverage at +2 and backtrack count at +4 with
        // coverage offsets after it. Then come the lookahead count and offsets, then the
        // substitute count and glyph IDs indexed by coverage.
        int coverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), _buffer[i].Glyph);
        if (coverage < 0) return -1;
        ushort backtrackCount = BigEndian.U16(data, sub + 4);
        int b = i;
        for (int k = 0; k < backtrackCount; k++)
        {
            // Backtrack and lookahead coverage offsets are relative to the subtable, hence
            // baseOffset sub; context mode lets them match glyphs outside the mask.
            b = StepMatch(b, -1, true, BigEndian.U16(data, sub + 6 + 2 * k), MatchKind.Coverage, sub);
            if (b < 0) return -1;
        }
        int lookaheadOffset = sub + 6 + 2 * backtrackCount;
        ushort lookaheadCount = BigEndian.U16(data, lookaheadOffset);
        int f = i;
        for (int k = 0; k < lookaheadCount; k++)
        {
            f = StepMatch(f, 1, true, BigEndian.U16(data, lookaheadOffset + 2 + 2 * k), MatchKind.Coverage, sub);
            if (f < 0) return -1;
        }
        int substOffset = lookaheadOffset + 2 + 2 * lookaheadCount;
        // Coverage indices beyond the substitute count do not match.
        if (coverage >= BigEndian.U16(data, substOffset)) return -1;
        SetGlyph(i, BigEndian.U16(data, substOffset + 2 + 2 * coverage));
        // The reverse pass in ApplyLookup ignores this result and always steps one glyph left.
        return i + 1;
    }

    // ------------------------------------------------------------------------ context (5) / chain (6)

    private int Context(int sub, int i, int depth)
    {
        var data = Data;
        int format = BigEndian.U16(data, sub);
        int glyph = _buffer[i].Glyph;
        // Receives the input positions matched by MatchInput for ApplyRecords.
        Span<int> positions = stackalloc int[MaxContextLength];
        switch (format)
        {
            case 1:
            {
                // Format 1: rule sets are indexed by the first glyph's coverage index, and a null
                // set offset means no rules.
                int coverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), glyph);
                if (coverage < 0 || coverage >= BigEndian.U16(data, sub + 4)) return -1;
                ushort setOffset = BigEndian.U16(data, sub + 6 + 2 * coverage);
                if (setOffset == 0) return -1;
                int set = sub + setOffset;
                ushort count = BigEndian.U16(data, set);
                for (int r = 0; r < count; r++)
                {
                    // Rule layout: glyph count, lookup record count, glyphCount - 1 input glyph
                    // IDs, then the lookup records, which is where the records offset points.
                    int rule = set + BigEndian.U16(data, set + 2 + 2 * r);
                    ushort total = BigEndian.U16(data, rule);
                    ushort subCount = BigEndian.U16(data, rule + 2);
                    if (MatchInput(i, total, rule + 4, MatchKind.Glyph, 0, positions, out int end))
                        return ApplyRecords(rule + 4 + 2 * (total - 1), subCount, positions[..total], end, depth);
                }
                return -1;
            }
            case 2:
            {
                // Format 2: coverage only gates the first glyph. Its class under the single class
                // definition picks the rule set, and rule inputs are class values.
                if (Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), glyph) < 0) return -1;
                int classDef = sub + BigEndian.U16(data, sub + 4);
                int cls = Otl.Class(data, classDef, glyph);
                ushort setCount = BigEndian.U16(data, sub + 6);
                if (cls >= setCount) return -1;
                ushort setOffset = BigEndian.U16(data, sub + 8 + 2 * cls);
                if (setOffset == 0) return -1;
                int set = sub + setOffset;
                ushort count = BigEndian.U16(data, set);
                for (int r = 0; r < count; r++)
                {
                    int rule = set + BigEndian.U16(data, set + 2 + 2 * r);
                    ushort total = BigEndian.U16(data, rule);
                    ushort subCount = BigEndian.U16(data, rule + 2);
                    if (MatchInput(i, total, rule + 4, MatchKind.Class, classDef, positions, out int end))
                        return ApplyRecords(rule + 4 + 2 * (total - 1), subCount, positions[..total], end, depth);
                }
                return -1;
            }
            case 3:
            {
                // Format 3: one coverage offset per input glyph starting at +6, with records after
                // them. The first coverage is tested here, so MatchInput starts with the second at
                // +8.
                ushort total = BigEndian.U16(data, sub + 2);
                ushort subCount = BigEndian.U16(data, sub + 4);
                if (total == 0 || Otl.Coverage(data, sub + BigEndian.U16(data, sub + 6), glyph) < 0) return -1;
                if (MatchInput(i, total, sub + 8, MatchKind.Coverage, sub, positions, out int end))
                    return ApplyRecords(sub + 6 + 2 * total, subCount, positions[..total], end, depth);
                return -1;
            }
            default:
                return -1;
        }
    }

    private int ChainContext(int sub, int i, int depth)
    {
        var data = Data;
        int format = BigEndian.U16(data, sub);
        int glyph = _buffer[i].Glyph;
        Span<int> positions = stackalloc int[MaxContextLength];
        switch (format)
        {
            case 1:
            case 2:
            {
                // Formats 1 and 2 share one rule walk. Format 1 indexes rule sets by coverage
                // index and compares glyph IDs; format 2 indexes them by input class and compares
                // classes.
                int coverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), glyph);
                if (coverage < 0) return -1;
                int backtrackDef = 0, inputDef = 0, lookaheadDef = 0;
                int cls = 0;
                int setOffsets;
                MatchKind kind;
                if (format == 1)
                {
                    kind = MatchKind.Glyph;
                    cls = coverage;
                    setOffsets = sub + 4;
                }
                else
                {
                    kind = MatchKind.Class;
                    // Format 2 has three class definitions, for backtrack, input and lookahead,
                    // read at +4, +6 and +8.
                    backtrackDef = Otl.Offset16(data, sub, sub + 4);
                    inputDef = Otl.Offset16(data, sub, sub + 6);
                    lookaheadDef = Otl.Offset16(data, sub, sub + 8);
                    cls = Otl.Class(data, inputDef, glyph);
                    setOffsets = sub + 10;
                }
                ushort setCount = BigEndian.U16(data, setOffsets);
                if (cls >= setCount) return -1;
                ushort setOffset = BigEndian.U16(data, setOffsets + 2 + 2 * cls);
                if (setOffset == 0) return -1;
                int set = sub + setOffset;
                ushort count = BigEndian.U16(data, set);
                for (int r = 0; r < count; r++)
                {
                    int rule = set + BigEndian.U16(data, set + 2 + 2 * r);
                    // Rule layout: backtrack count and values, input count and inputCount - 1
                    // values, lookahead count and values, then the lookup record count and
                    // records. Math.Max keeps q from moving backwards on a zero input count, which
                    // the rule then rejects.
                    ushort backtrackCount = BigEndian.U16(data, rule);
                    int p = rule + 2 + 2 * backtrackCount;
                    ushort inputCount = BigEndian.U16(data, p);
                    int q = p + 2 + 2 * Math.Max(inputCount - 1, 0);
                    ushort lookaheadCount = BigEndian.U16(data, q);
                    int r2 = q + 2 + 2 * lookaheadCount;
                    ushort subCount = BigEndian.U16(data, r2);
                    if (inputCount == 0) continue;
                    // Input is matched first because it fixes end, from which lookahead starts;
                    // backtrack walks left from i on its own.
                    if (!MatchInput(i, inputCount, p + 2, kind, inputDef, positions, out int end)) continue;
                    if (!MatchBacktrack(i, backtrackCount, rule + 2, kind, backtrackDef)) continue;
                    if (!MatchLookahead(end, lookaheadCount, q + 2, kind, lookaheadDef)) continue;
                    return ApplyRecords(r2 + 2, subCount, positions[..inputCount], end, depth);
                }
                return -1;
            }
            case 3:
            {
                // Format 3 stores coverage offsets for each sequence in turn (backtrack, input,
                // lookahead), followed by the lookup records.
                ushort backtrackCount = BigEndian.U16(data, sub + 2);
                int inputOffsets = sub + 4 + 2 * backtrackCount;
                ushort inputCount = BigEndian.U16(data, inputOffsets);
                int lookaheadOffsets = inputOffsets + 2 + 2 * inputCount;
                ushort lookaheadCount = BigEndian.U16(data, lookaheadOffsets);
                int substOffset = lookaheadOffsets + 2 + 2 * lookaheadCount;
                ushort subCount = BigEndian.U16(data, substOffset);
                // The first input coverage is tested here, so MatchInput starts at the second
                // offset, inputOffsets + 4.
                if (inputCount == 0 || Otl.Coverage(data, sub + BigEndian.U16(data, inputOffsets + 2), glyph) < 0)
                    return -1;
                if (!MatchInput(i, inputCount, inputOffsets + 4, MatchKind.Coverage, sub, positions, out int end)
                    || !MatchBacktrack(i, backtrackCount, sub + 4, MatchKind.Coverage, sub)
                    || !MatchLookahead(end, lookaheadCount, lookaheadOffsets + 2, MatchKind.Coverage, sub))
                    return -1;
                return ApplyRecords(substOffset + 2, subCount, positions[..inputCount], end, depth);
            }
            default:
                return -1;
        }
    }

    /// <summary>
    /// value is either a glyph ID, a class value looked up in the class definition at baseOffset,
    /// or a coverage offset relative to baseOffset.
    /// </summary>
    private bool Matches(int index, int value, MatchKind kind, int baseOffset)
    {
        int glyph = _buffer[index].Glyph;
        return kind switch
        {
            MatchKind.Glyph => glyph == value,
            MatchKind.Class => Otl.Class(Data, baseOffset, glyph) == value,
            _ => Otl.Coverage(Data, baseOffset + value, glyph) >= 0,
        };
    }

    // Input sequence: the first glyph matched itself (its position is supplied), the rest scan
    // forward. Stores the record positions and the end of the matched region.
    private bool MatchInput(int i, int count, int values, MatchKind kind, int baseOffset,
        Span<int> positions, out int end)
    {
        // end defaults to just past i. After a match it is one past the last input glyph, so
        // glyphs skipped inside the sequence lie within the region.
        end = i + 1;
        // Longer sequences would overflow the caller's positions span, so they never match.
        if (count > MaxContextLength) return false;
        positions[0] = i;
        int j = i;
        for (int k = 1; k < count; k++)
        {
            j = StepMatch(j, 1, false, BigEndian.U16(Data, values + 2 * (k - 1)), kind, baseOffset);
            if (j < 0) return false;
            positions[k] = j;
        }
        end = j + 1;
        return true;
    }

    private bool MatchBacktrack(int i, int count, int values, MatchKind kind, int baseOffset)
    {
        // Backtrack values are stored in order of distance from the first input glyph, so each one
        // is matched one step further left.
        int j = i;
        for (int k = 0; k < count; k++)
        {
            j = StepMatch(j, -1, true, BigEndian.U16(Data, values + 2 * k), kind, baseOffset);
            if (j < 0) return false;
        }
        return true;
    }

    private bool MatchLookahead(int end, int count, int values, MatchKind kind, int baseOffset)
    {
        // Starts at the last matched input glyph, since end is one past it.
        int j = end - 1;
        for (int k = 0; k < count; k++)
        {
            j = StepMatch(j, 1, true, BigEndian.U16(Data, values + 2 * k), kind, baseOffset);
            if (j < 0) return false;
        }
        return true;
    }

    // Applies nested lookups at matched input positions. Positions shift as records substitute,
    // so the later positions are renumbered as the buffer grows or shrinks.
    private int ApplyRecords(int recordsOffset, int recordCount, scoped Span<int> positions, int end, int depth)
    {
        // Past the nesting limit the matched region is still consumed, but no records run.
        if (depth >= MaxNesting) return end;
        var data = Data;
        int totalInput = positions.Length;
        // A local 64-entry copy lets positions grow past the caller's slice length when records
        // insert glyphs.
        Span<int> positionsCopy = stackalloc int[MaxContextLength];
        positions.CopyTo(positionsCopy);
        positions = positionsCopy;
        // Nested lookups replace _flag and _markSet, so the outer values are restored after each
        // record. _mask is not changed, so nested lookups use the outer mask.
        int savedFlag = _flag, savedMarkSet = _markSet;
        for (int n = 0; n < recordCount; n++)
        {
            Charge();
            // Each SequenceLookupRecord is 4 bytes, an input sequence index then a lookup list
            // index. Records naming an out-of-range index are ignored.
            ushort sequenceIndex = BigEndian.U16(data, recordsOffset + 4 * n);
            ushort lookupIndex = BigEndian.U16(data, recordsOffset + 4 * n + 2);
            if (sequenceIndex >= totalInput || lookupIndex >= _table.LookupCount) continue;
            int position = positions[sequenceIndex];
            // Earlier records may have removed glyphs, leaving a stored position past the buffer
            // end.
            if (position >= _buffer.Count) continue;
            int count = _buffer.Count;
            int lookup = _table.LookupOffset(lookupIndex);
            ushort type = BigEndian.U16(data, lookup);
            ushort flag = BigEndian.U16(data, lookup + 2);
            ushort subCount = BigEndian.U16(data, lookup + 4);
            _flag = flag;
            _markSet = (flag & UseMarkFilteringSet) != 0
                ? BigEndian.U16(data, lookup + 6 + 2 * subCount) : 0;
            // The nested lookup is applied at this single position, not over the buffer, and only
            // when its own flags do not skip that glyph.
            if (!Skip(position))
                ApplyAt(type, lookup, subCount, position, depth + 1);
            _flag = savedFlag; _markSet = savedMarkSet;
            int change = _buffer.Count - count;
            if (change == 0) continue;
            end += change;
            // Example: positions [3,5,6] and a record at index 0 that turns glyph 3 into three
            // glyphs (change 2). Later entries shift to 7 and 8 and the new glyphs take 4 and 5,
            // giving [3,4,5,7,8] and totalInput 5.
            if (change > 0)
            {
                // Glyphs inserted at one position follow it and shift every later input position.
                if (totalInput + change > MaxContextLength) break;
                for (int k = totalInput - 1; k > sequenceIndex; k--) positions[k + change] = positions[k] + change;
                for (int k = 1; k <= change; k++) positions[sequenceIndex + k] = positions[sequenceIndex] + k;
                totalInput += change;
            }
            else
            {
                // Removed glyphs are taken to be the inputs right after the record's position.
                // Example: [3,5,6,9], a record at index 0 and change -2 give removed 2. The entry
                // at index 1 becomes 9 - 2 = 7, leaving [3,7].
                int removed = Math.Min(-change, totalInput - sequenceIndex - 1);
                for (int k = sequenceIndex + 1; k + removed < totalInput; k++) positions[k] = positions[k + removed] + change;
                totalInput -= removed;
            }
        }
        // The result is clamped to the buffer so ApplyLookup never resumes past the end, even
        // after removals.
        return Math.Min(Math.Max(end, 0), _buffer.Count);
    }

    // ----------------------------------------------------------------- GPOS type 1 (single)

    private int ApplyGpos(int type, int sub, int i, int depth)
    {
        var data = Data;
        int glyph = _buffer[i].Glyph;
        ushort format = BigEndian.U16(data, sub);
        switch (type)
        {
            case OtlTypes.PosSingle:
            {
                // SinglePos format 1 uses one value record at +6 for all covered glyphs. Format 2
                // stores a value count at +6 and one record per coverage index from +8; an index
                // past that count does not apply.
                int coverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), glyph);
                if (coverage < 0) return -1;
                ushort valueFormat = BigEndian.U16(data, sub + 4);
                int value = format == 1 ? sub + 6 : sub + 8 + coverage * ValueSize(valueFormat);
                if (format == 2 && coverage >= BigEndian.U16(data, sub + 6)) return -1;
                ApplyValue(i, valueFormat, value, sub);
                return i + 1;
            }
            case OtlTypes.PosPair:
                return PairPos(sub, i, format);
            case OtlTypes.PosCursive:
                return Cursive(sub, i);
            case OtlTypes.PosMarkToBase:
                return MarkToBase(sub, i);
            case OtlTypes.PosMarkToLigature:
                return MarkToLigature(sub, i);
            case OtlTypes.PosMarkToMark:
                return MarkToMark(sub, i);
            case OtlTypes.PosContext:
                return Context(sub, i, depth);
            case OtlTypes.PosChainContext:
                return ChainContext(sub, i, depth);
            default:
                return -1;
        }
    }

    /// <summary>
    /// Each set bit in the low byte is one 16-bit field: format 0x0005 gives 4 bytes and 0x00FF
    /// gives 16.
    /// </summary>
    private static int ValueSize(int format) => 2 * BitOperations.PopCount((uint)(format & 0xFF));

    // ValueRecord fields in order; the device/variation offsets count only for variable fonts.
    private void ApplyValue(int index, int format, int record, int baseOffset)
    {
        // Format 0 is an empty record; it changes nothing, yet the caller still counts the
        // subtable as applied.
        if (format == 0) return;
        var data = Data;
        ref var pos = ref _buffer.Pos[index];
        int p = record;
        if ((format & 0x0001) != 0) { pos.XOffset += BigEndian.I16(data, p); p += 2; }
        if ((format & 0x0002) != 0) { pos.YOffset += BigEndian.I16(data, p); p += 2; }
        // In vertical layout the X advance field is read past without use, and the Y advance field
        // is subtracted from YAdvance. In horizontal layout the Y advance field is the one
        // ignored.
        if ((format & 0x0004) != 0) { if (!_vertical) pos.XAdvance += BigEndian.I16(data, p); p += 2; }
        if ((format & 0x0008) != 0) { if (_vertical) pos.YAdvance -= BigEndian.I16(data, p); p += 2; }
        // The four device or variation offsets follow the plain fields and are read only for a
        // variable font with coordinates set; otherwise nothing else in the record is needed.
        if ((format & 0x00F0) == 0 || _coords.Length == 0 || _gdef?.VariationStore is null) return;
        // Device and variation offsets are relative to baseOffset, the table that holds the
        // record.
        if ((format & 0x0010) != 0) { pos.XOffset += DeviceDelta(baseOffset, BigEndian.U16(data, p)); p += 2; }
        if ((format & 0x0020) != 0) { pos.YOffset += DeviceDelta(baseOffset, BigEndian.U16(data, p)); p += 2; }
        if ((format & 0x0040) != 0) { if (!_vertical) pos.XAdvance += DeviceDelta(baseOffset, BigEndian.U16(data, p)); p += 2; }
        if ((format & 0x0080) != 0 && _vertical) pos.YAdvance -= DeviceDelta(baseOffset, BigEndian.U16(data, p));
    }

    private int DeviceDelta(int baseOffset, int offset)
    {
        // A null offset, or a font without a variation store, adds nothing.
        if (offset == 0 || _gdef?.VariationStore is not { } store) return 0;
        var data = Data;
        int device = baseOffset + offset;
        // Only VariationIndex tables, whose delta format is 0x8000, are used; device tables in
        // other formats add nothing.
        if (BigEndian.U16(data, device + 4) != 0x8000) return 0;
        ushort outer = BigEndian.U16(data, device), inner = BigEndian.U16(data, device + 2);
        // Fractional deltas round away from zero: 2.5 becomes 3 and -2.5 becomes -3.
        return (int)Math.Round(store.GetDelta(outer, inner, _coords), MidpointRounding.AwayFromZero);
    }

    // -------------------------------------------------------------------------- GPOS type 2 (pair)

    private int PairPos(int sub, int i, int format)
    {
        var data = Data;
        int first = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), _buffer[i].Glyph);
        if (first < 0) return -1;
        // The second glyph is the next one Step accepts, so glyphs skipped by the flags and
        // passable ignorables may sit between the pair.
        int second = Step(i, 1);
        if (second < 0) return -1;
        int secondGlyph = _buffer[second].Glyph;
        // valueFormat1 and valueFormat2 size the two value records of every pair.
        ushort f1 = BigEndian.U16(data, sub + 4), f2 = BigEndian.U16(data, sub + 6);
        int size1 = ValueSize(f1), size2 = ValueSize(f2);
        if (format == 1)
        {
            if (first >= BigEndian.U16(data, sub + 8)) return -1;
            int set = sub + BigEndian.U16(data, sub + 10 + 2 * first);
            ushort count = BigEndian.U16(data, set);
            // Each PairValueRecord is the second glyph ID plus both value records: with f1 =
            // 0x0004 and f2 = 0, step is 4 bytes.
            int step = 2 + size1 + size2;
            // Pair records are found by binary search, so only a set in ascending second-glyph
            // order is searched correctly.
            int lo = 0, hi = count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int record = set + 2 + mid * step;
                ushort second2 = BigEndian.U16(data, record);
                if (second2 < secondGlyph) { lo = mid + 1; continue; }
                if (second2 > secondGlyph) { hi = mid - 1; continue; }
                // Device offsets in pair set records are relative to the pair set.
                ApplyValue(i, f1, record + 2, set);
                ApplyValue(second, f2, record + 2 + size1, set);
                // When the second glyph receives no value it is returned so it can start the next
                // pair; otherwise matching resumes after it.
                return f2 == 0 ? second : second + 1;
            }
            return -1;
        }
        if (format == 2)
        {
            // Format 2 layout: class definitions for the first and second glyph at +8 and +10,
            // class counts at +12 and +14, then one row of count2 records per first class.
            // Example: count2 = 4, c1 = 2, c2 = 1 and 2-byte records give sub + 16 + 9 * 2 = sub +
            // 34.
            int class1 = sub + BigEndian.U16(data, sub + 8);
            int class2 = sub + BigEndian.U16(data, sub + 10);
            ushort count1 = BigEndian.U16(data, sub + 12), count2 = BigEndian.U16(data, sub + 14);
            int c1 = Otl.Class(data, class1, _buffer[i].Glyph);
            int c2 = Otl.Class(data, class2, secondGlyph);
            if (c1 >= count1 || c2 >= count2) return -1;
            int record = sub + 16 + (c1 * count2 + c2) * (size1 + size2);
            ApplyValue(i, f1, record, sub); ApplyValue(second, f2, record + size1, sub);
            return f2 == 0 ? second : second + 1;
        }
        return -1;
    }

    // --------------------------------------------------------------------- anchors & attachment

    private (int X, int Y) Anchor(int offset)
    {
        var data = Data;
        ushort format = BigEndian.U16(data, offset);
        int x = BigEndian.I16(data, offset + 2), y = BigEndian.I16(data, offset + 4);
        // Only the x and y coordinates are used, except that format 3 adds device or variation
        // deltas when coordinates are set; those offsets are relative to the anchor table.
        if (format == 3 && _coords.Length != 0)
        {
            x += DeviceDelta(offset, BigEndian.U16(data, offset + 6));
            y += DeviceDelta(offset, BigEndian.U16(data, offset + 8));
        }
        return (x, y);
    }

    private int Cursive(int sub, int i)
    {
        var data = Data;
        // CursivePos format 1 layout: entry/exit count at +4, then 4-byte records holding entry
        // and exit anchor offsets relative to the subtable. The current glyph supplies the exit
        // anchor and the next accepted glyph the entry anchor; a null offset on either side does
        // not apply.
        int coverage = sub + BigEndian.U16(data, sub + 2);
        int count = BigEndian.U16(data, sub + 4);
        int exitIndex = Otl.Coverage(data, coverage, _buffer[i].Glyph);
        if (exitIndex < 0 || exitIndex >= count) return -1;
        ushort exitOffset = BigEndian.U16(data, sub + 6 + 4 * exitIndex + 2);
        if (exitOffset == 0) return -1;
        int next = Step(i, 1);
        if (next < 0) return -1;
        int entryIndex = Otl.Coverage(data, coverage, _buffer[next].Glyph);
        if (entryIndex < 0 || entryIndex >= count) return -1;
        ushort entryOffset = BigEndian.U16(data, sub + 6 + 4 * entryIndex);
        if (entryOffset == 0) return -1;
        var exit = Anchor(sub + exitOffset);
        var entry = Anchor(sub + entryOffset);
        Span<GlyphPos> pos = _buffer.Pos;
        // The entry glyph is placed on the exit anchor along the writing direction; then the
        // right-to-left lookup flag decides which of the two glyphs is attached to the other.
        if (_vertical)
        {
            // Vertical: the first glyph's advance ends at its exit anchor, and the next glyph is
            // pulled back by its entry Y and lined up horizontally with the exit anchor. No
            // attachment is recorded in this direction.
            pos[i].YAdvance = exit.Y + pos[i].YOffset;
            int delta = entry.Y + pos[next].YOffset;
            pos[next].YAdvance -= delta; pos[next].YOffset -= delta;
            pos[next].XOffset = pos[i].XOffset + exit.X - entry.X;
            return next;
        }
        if (_rightToLeft)
        {
            // Right-to-left: the first glyph is shifted so its exit anchor sits at its origin, and
            // the next glyph's advance ends at its entry anchor.
            int delta = exit.X + pos[i].XOffset;
            pos[i].XAdvance -= delta; pos[i].XOffset -= delta;
            pos[next].XAdvance = entry.X + pos[next].XOffset;
        }
        else
        {
            // Example: exit.X = 500 with no offsets gives the first glyph an advance of 500.
            // entry.X = 50 then moves the next glyph back by 50, so its entry anchor meets the
            // exit anchor.
            pos[i].XAdvance = exit.X + pos[i].XOffset;
            int delta = entry.X + pos[next].XOffset;
            pos[next].XAdvance -= delta; pos[next].XOffset -= delta;
        }
        // With the lookup's right-to-left flag, the first glyph points at the next with yOffset
        // entry.Y - exit.Y. Otherwise the next glyph points at the first with exit.Y - entry.Y;
        // for example, exit.Y = 200 and entry.Y = 120 give a YOffset of 80.
        int parent = i, child = next;
        int yOffset = entry.Y - exit.Y;
        if ((_flag & RightToLeftFlag) == 0) // left-to-right: the entering glyph attaches
        {
            (parent, child) = (child, parent);
            yOffset = -yOffset;
        }
        // The attachment has to be acyclic: any chain running the other way from the new
        // child is reversed first.
        ReverseCursiveChain(pos, parent, child, 0);
        // The attached glyph's YOffset is replaced, not added to; CrossOffset later sums these
        // offsets along the chain.
        pos[parent].AttachKind = AttachCursive;
        pos[parent].AttachTo = child;
        pos[parent].YOffset = yOffset;
        // A child pointing straight back at the new parent would form a two-glyph cycle, so that
        // link is dropped.
        if (pos[child].AttachTo == parent) { pos[child].AttachTo = -1; pos[child].YOffset = 0; }
        return next;
    }

    private static void ReverseCursiveChain(Span<GlyphPos> pos, int i, int newParent, int depth)
    {
        // Detaches i. Unless its old target is the glyph it is about to attach to, it reverses the
        // target's own chain and makes the target point back at i with the negated offset.
        // Example: A is attached to B with YOffset 30 and is about to attach to C; A is detached,
        // and B becomes attached to A with YOffset -30.
        int parent = pos[i].AttachTo;
        // Stops at a glyph with no cursive attachment, or after MaxContextLength links.
        if (parent < 0 || pos[i].AttachKind != AttachCursive || depth >= MaxContextLength) return;
        pos[i].AttachTo = -1;
        if (parent == newParent) return;
        ReverseCursiveChain(pos, parent, newParent, depth + 1);
        pos[parent].YOffset = -pos[i].YOffset;
        pos[parent].AttachTo = i;
        pos[parent].AttachKind = AttachCursive;
    }

    // The last base glyph before i, passing over marks and skippable ignorables.
    // Searched positions are remembered (lastBaseUntil), so consecutive marks of a sequence are
    // each attached to the same base.
    private int FindBase(int i, int coverage)
    {
        // The cache is valid only while positions move forward; a position before the last
        // searched one starts a fresh search.
        if (_lastBaseUntil > i) { _lastBaseUntil = 0; _lastBase = -1; }
        // Only positions not yet searched are scanned. If none of them qualifies, the base found
        // for an earlier mark is returned again, or -1 if there was none.
        for (int j = i - 1; j >= _lastBaseUntil; j--)
        {
            ref var info = ref _buffer[j];
            if (info.GlyphClass == OtlGlyphClass.Mark) continue;
            if (MaySkipIgnorable(j, false)) continue;
            if ((info.Mask & _mask) == 0) continue;
            // A zero coverage offset accepts any candidate. Otherwise a candidate is accepted if
            // AcceptsMarks allows it or the base coverage lists it, and other glyphs are passed
            // over.
            if (coverage == 0 || AcceptsMarks(j) || Otl.Coverage(Data, coverage, info.Glyph) >= 0)
            {
                _lastBase = j;
                break;
            }
        }
        _lastBaseUntil = i;
        return _lastBase;
    }

    private bool AcceptsMarks(int index)
    {
        ref var info = ref _buffer[index];
        // Refuses only a Multiplied glyph that directly follows a non-mark Multiplied glyph with
        // the same ligature id and a component exactly one lower; such glyphs become bases only
        // through the coverage test.
        if ((info.Flags & GlyphFlags.Multiplied) == 0 || info.LigatureComponent == 0 || index == 0)
            return true;
        ref var previous = ref _buffer[index - 1];
        return previous.GlyphClass == OtlGlyphClass.Mark || (previous.Flags & GlyphFlags.Multiplied) == 0
            || info.LigatureId != previous.LigatureId
            || info.LigatureComponent != previous.LigatureComponent + 1;
    }

    // Attaches a mark to the preceding base glyph so that the two anchors meet.
    private int MarkToBase(int sub, int i)
    {
        var data = Data;
        // MarkBasePos format 1 layout: mark coverage at +2, base coverage at +4, class count at
        // +6, mark array at +8 and base array at +10. The coverage is checked again for the glyph
        // FindBase returns.
        int markCoverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), _buffer[i].Glyph);
        if (markCoverage < 0) return -1;
        int baseIndex = FindBase(i, sub + BigEndian.U16(data, sub + 4));
        if (baseIndex < 0) return -1;
        int baseCoverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 4), _buffer[baseIndex].Glyph);
        if (baseCoverage < 0) return -1;
        ushort classCount = BigEndian.U16(data, sub + 6);
        int markArray = sub + BigEndian.U16(data, sub + 8);
        int baseArray = sub + BigEndian.U16(data, sub + 10);
        if (markCoverage >= BigEndian.U16(data, markArray) || baseCoverage >= BigEndian.U16(data, baseArray)) return -1;
        // Mark records are 4 bytes: a class, then an anchor offset relative to the mark array.
        // Base anchors form a row of classCount offsets per base; for example, classCount 3, base
        // index 2 and mark class 1 read entry 7 at baseArray + 2 + 14.
        ushort markClass = BigEndian.U16(data, markArray + 2 + 4 * markCoverage);
        if (markClass >= classCount) return -1;
        int markAnchor = markArray + BigEndian.U16(data, markArray + 2 + 4 * markCoverage + 2);
        ushort baseOffset = BigEndian.U16(data, baseArray + 2 + 2 * (baseCoverage * classCount + markClass));
        // A null anchor means this base has no attachment point for the mark's class.
        if (baseOffset == 0) return -1;
        Attach(i, baseIndex, Anchor(baseArray + baseOffset), Anchor(markAnchor));
        return i + 1;
    }

    // The ligature component is chosen by the mark's own ligature component.
    private int MarkToLigature(int sub, int i)
    {
        var data = Data;
        int markCoverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), _buffer[i].Glyph);
        if (markCoverage < 0) return -1;
        // Any preceding non-mark candidate is accepted here; the ligature coverage decides
        // afterwards whether it applies.
        int baseIndex = FindBase(i, 0);
        if (baseIndex < 0) return -1;
        int baseCoverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 4), _buffer[baseIndex].Glyph);
        if (baseCoverage < 0) return -1;
        ushort classCount = BigEndian.U16(data, sub + 6);
        int markArray = sub + BigEndian.U16(data, sub + 8);
        int ligArray = sub + BigEndian.U16(data, sub + 10);
        if (markCoverage >= BigEndian.U16(data, markArray) || baseCoverage >= BigEndian.U16(data, ligArray)) return -1;
        ushort markClass = BigEndian.U16(data, markArray + 2 + 4 * markCoverage);
        int markAnchor = markArray + BigEndian.U16(data, markArray + 2 + 4 * markCoverage + 2);
        // Each LigatureAttach table holds a component count followed by classCount anchor offsets
        // per component, relative to that table.
        int ligatureAttach = ligArray + BigEndian.U16(data, ligArray + 2 + 2 * baseCoverage);
        ushort componentCount = BigEndian.U16(data, ligatureAttach);
        if (componentCount == 0 || markClass >= classCount) return -1;
        // A mark from the same ligature goes on its own component; any other mark on the
        // last component.
        var baseInfo = _buffer[baseIndex];
        // Example: a mark on component 2 of the same 3-component ligature uses index 1, while a
        // component number of 5 is clamped to 3, giving index 2.
        int componentIndex = baseInfo.LigatureId != 0
            && baseInfo.LigatureId == _buffer[i].LigatureId && _buffer[i].LigatureComponent > 0
            ? Math.Min(_buffer[i].LigatureComponent, (int)componentCount) - 1
            : componentCount - 1;
        ushort baseOffset = BigEndian.U16(data, ligatureAttach + 2 + 2 * (componentIndex * classCount + markClass));
        if (baseOffset == 0) return -1;
        Attach(i, baseIndex, Anchor(ligatureAttach + baseOffset), Anchor(markAnchor));
        return i + 1;
    }

    private int MarkToMark(int sub, int i)
    {
        var data = Data;
        int markCoverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), _buffer[i].Glyph);
        if (markCoverage < 0) return -1;
        // The previous glyph is taken regardless of the ignore bits, but a previous
        // default-ignorable glyph must not block the attachment.
        int savedFlag = _flag; _flag &= ~(IgnoreBaseGlyphs | IgnoreLigatures | IgnoreMarks);
        // Only the ignore bits are lifted; the mark filtering set, the mark attachment class, the
        // mask and the ignorable rules still apply to the step back, and _flag is restored at
        // once.
        int prev = Step(i, -1); _flag = savedFlag;
        if (prev < 0) return -1;
        // The previous glyph must be a mark of the same ligature component, or one of the
        // two must be a composed mark.
        if (_buffer[prev].GlyphClass != OtlGlyphClass.Mark) return -1;
        var info = _buffer[i];
        var prevInfo = _buffer[prev];
        // Same scope means both glyphs are outside any ligature, or both are on the same component
        // of one ligature. Composed means the ids differ and one glyph is a ligature glyph itself
        // (id set, component 0).
        bool sameAttachmentScope = info.LigatureId == prevInfo.LigatureId
            && (info.LigatureId == 0 || info.LigatureComponent == prevInfo.LigatureComponent);
        bool composedMarks = info.LigatureId != prevInfo.LigatureId
            && ((info.LigatureId > 0 && info.LigatureComponent == 0)
                || (prevInfo.LigatureId > 0 && prevInfo.LigatureComponent == 0));
        if (!sameAttachmentScope && !composedMarks) return -1;
        // Mark2 anchors form a row of classCount offsets per mark2 index, relative to the mark2
        // array.
        int prevMark = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 4), prevInfo.Glyph);
        if (prevMark < 0) return -1;
        ushort classCount = BigEndian.U16(data, sub + 6);
        int markArray = sub + BigEndian.U16(data, sub + 8);
        int mark2Array = sub + BigEndian.U16(data, sub + 10);
        if (markCoverage >= BigEndian.U16(data, markArray) || prevMark >= BigEndian.U16(data, mark2Array)) return -1;
        ushort markClass = BigEndian.U16(data, markArray + 2 + 4 * markCoverage);
        if (markClass >= classCount) return -1;
        int markAnchor = markArray + BigEndian.U16(data, markArray + 2 + 4 * markCoverage + 2);
        ushort prevOffset = BigEndian.U16(data, mark2Array + 2 + 2 * (prevMark * classCount + markClass));
        if (prevOffset == 0) return -1;
        Attach(i, prev, Anchor(mark2Array + prevOffset), Anchor(markAnchor));
        return i + 1;
    }

    private void Attach(int mark, int target, (int X, int Y) targetAnchor, (int X, int Y) markAnchor)
    {
        // The mark's offsets are set rather than added to, replacing earlier positioning of the
        // mark; only the target's cross-axis offset, including its cursive chain, is carried over.
        int crossOffset = CrossOffset(target);
        ref var pos = ref _buffer.Pos[mark];
        pos.XOffset = targetAnchor.X - markAnchor.X + (_vertical ? crossOffset : 0);
        pos.YOffset = targetAnchor.Y - markAnchor.Y + (_vertical ? 0 : crossOffset);
        pos.AttachTo = target;
        pos.AttachKind = AttachMark;
    }

    // The adjustment along the axis opposite the writing direction: the target glyph's own
    // adjustment plus that of cursively attached glyphs it chains through.
    private int CrossOffset(int glyph)
    {
        // Follows cursive AttachTo links from the target and adds each glyph's cross-axis offset;
        // at most Length - 1 links are followed, so a cycle cannot hang it. Example: a target with
        // YOffset 80, cursively attached to an unattached glyph with YOffset 40, gives 120.
        Span<GlyphPos> pos = _buffer.Pos;
        int offset = _vertical ? pos[glyph].XOffset : pos[glyph].YOffset;
        for (int n = 1; n < pos.Length && pos[glyph].AttachKind == AttachCursive; n++)
        {
            int parent = pos[glyph].AttachTo;
            if (parent < 0 || parent >= pos.Length) break;
            glyph = parent;
            offset += _vertical ? pos[glyph].XOffset : pos[glyph].YOffset;
        }
        return offset;
    }

    /// <summary>
    /// Glyph compares glyph IDs, Class compares class values from a class definition, and Coverage
    /// treats the value as a coverage table offset.
    /// </summary>
    private enum MatchKind { Glyph, Class, Coverage }
}
