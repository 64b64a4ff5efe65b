/*
 * Converts a run of UTF-16 text into glyph records in a GlyphBuffer, doing the character-level
 * work that comes before OpenType lookups. Map runs a fixed sequence of passes over one shared
 * `_units` array, of which only the first `_count` entries are live. Some passes rewrite units in
 * place. Others copy the live units out, reset `_count` and rebuild through Add. Read fills the
 * array, then optional Thai, mirroring, decomposition, mark reordering, composition, Arabic
 * joining and Thai-form passes follow, and Emit turns the result into GlyphInfo records. Map
 * appends to `_count` without resetting it, so each instance maps one run.
 */
using System.Buffers.Binary;
using System.Globalization;
using Garrarix.Pdf.Fonts.Layout;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Fonts.Shaping;

internal ref struct ScriptNormalizer
{
    /// <summary>
    /// Runs of reorderable marks longer than this are left unsorted by ReorderMarks. The value also
    /// serves as the remapped class for raw class 31 in ModifiedClass.
    /// </summary>
    const int MaxSortedMarks = 32;

    readonly OpenTypeFont _font;
    readonly ShapingProfile _profile;
    /// <summary>
    /// Add doubles this array when it fills up. Entries at or beyond `_count` are stale and are
    /// never read.
    /// </summary>
    Unit[] _units;
    int _count;

    public ScriptNormalizer(OpenTypeFont font, ShapingProfile profile, int capacity)
    {
        _font = font;
        _profile = profile;
        // Leaves headroom because the Thai and decomposition passes can add units. A capacity of 4
        // gives 16 slots and 100 gives 108. Add still grows the array if more are needed.
        _units = new Unit[Math.Max(capacity + 8, 16)];
    }

    public void Map(ReadOnlySpan<char> text, int clusterOffset, bool rightToLeft,
        GlyphBuffer buffer, OpenTypeShaper.ShapingPlan plan)
    {
        // The order matters. Mirror must run before Decompose because Decompose looks up glyphs
        // from the final code points. Compose relies on the mark order ReorderMarks produced.
        // ChooseForms classifies code points only after composition has settled them.
        Read(text, clusterOffset);
        if (_profile == ShapingProfile.Thai) DecomposeSaraAm();
        if (rightToLeft) Mirror();
        Decompose();
        ReorderMarks();
        // Legacy Hebrew presentation-form composition is used only when the plan has no GPOS mark
        // positioning.
        Compose(hebrewForms: _profile == ShapingProfile.Hebrew && !plan.HasGposMark);
        if (_profile == ShapingProfile.Arabic) ChooseForms();
        if (plan.UsesThaiForms) ApplyThaiForms();
        Emit(buffer, plan);
    }

    void Read(ReadOnlySpan<char> text, int clusterOffset)
    {
        var i = 0;
        while (i < text.Length)
        {
            var start = i;
            // `i` is advanced past the code point's UTF-16 units, so `start` is the offset of its
            // first unit and the cluster is that offset plus clusterOffset.
            var cp = ScriptCatalog.CodePoint(text, ref i);
            var category = CharUnicodeInfo.GetUnicodeCategory(cp);
            var mark = category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
            var cluster = clusterOffset + start;
            // Marks, ZWJ, tag characters U+E0020..U+E007F and the halfwidth voiced sound marks
            // U+FF9E/U+FF9F join the cluster of the preceding unit. A mark at the start of the run
            // keeps its own cluster.
            if (_count > 0 && (mark || cp == 0x200D || cp is >= 0xE0020 and <= 0xE007F or 0xFF9E or 0xFF9F))
                cluster = _units[_count - 1].Cluster;
            Add(new Unit { CodePoint = cp, Cluster = cluster, IsMark = mark, MarkClass = mark ? ModifiedClass(CombiningClass(cp)) : (byte)0 });
        }
    }

    void Add(Unit unit)
    {
        // Doubling keeps appends amortised constant time.
        if (_count == _units.Length) Array.Resize(ref _units, _units.Length * 2);
        _units[_count++] = unit;
    }

    /// <summary>
    /// Clearing bit 0x80 folds the Lao block onto the Thai one, so this matches exactly U+0E33 and
    /// U+0EB3.
    /// </summary>
    static bool IsSaraAm(int cp) => (cp & ~0x80) == 0xE33;

    // Sara am decomposes into nikhahit and sara aa; the nikhahit is moved back
    // in front of the above-base marks that precede it.
    static bool IsAboveBaseMark(int cp)
    {
        // Uses the same bit folding as IsSaraAm, so the test also covers the matching Lao code
        // points.
        var basic = cp & ~0x80;
        return basic is 0xE31 or (>= 0xE34 and <= 0xE37) or 0xE3B or (>= 0xE47 and <= 0xE4E);
    }

    /// <summary>
    /// Rebuilds the units from a copy. Each sara am is replaced by nikhahit (U+0E4D, or U+0ECD for
    /// Lao) followed by sara aa (the code point minus 1). For example, base, U+0E49, U+0E33 becomes
    /// base, U+0E4D, U+0E49, U+0E32, with all clusters merged to the smallest one.
    /// </summary>
    void DecomposeSaraAm()
    {
        var previous = _units.AsSpan(0, _count).ToArray();
        _count = 0;
        var sourceCluster = -1;
        var targetCluster = -1;
        foreach (var unit in previous)
        {
            var copy = unit;
            // Units that originally shared the sara am's cluster are moved to the cluster the
            // merge produced. This keeps trailing marks with their group.
            if (copy.Cluster == sourceCluster) copy.Cluster = targetCluster;
            if (!IsSaraAm(copy.CodePoint))
            {
                Add(copy);
                continue;
            }

            var first = copy;
            first.CodePoint = copy.CodePoint - 1;
            // The new nikhahit is flagged as a mark but gets MarkClass 0, so ReorderMarks never
            // moves it.
            Add(new Unit { CodePoint = copy.CodePoint - 0xE33 + 0xE4D, Cluster = copy.Cluster, IsMark = true });
            Add(first);

            var end = _count;
            var index = end - 2;
            while (index > 0 && IsAboveBaseMark(_units[index - 1].CodePoint)) index--;
            if (index + 2 < end)
            {
                var sara = _units[end - 2];
                // Shifts the skipped marks right by one slot and puts the nikhahit in front of
                // them. Array.Copy handles the overlapping ranges.
                Array.Copy(_units, index, _units, index + 1, end - index - 2);
                _units[index] = sara;
                MergeClusters(index, end);
            }
            else if (index > 0)
            {
                // When nothing was moved, the preceding unit is still merged with the two new
                // units so that they form one cluster.
                MergeClusters(index - 1, end);
            }
            sourceCluster = copy.Cluster;
            targetCluster = _units[_count - 1].Cluster;
        }
    }

    /// <summary>
    /// Sets every unit in [start, end) to the smallest cluster in the range. The range first grows
    /// forward and backward over neighbours that share the edge units' cluster values, so no
    /// cluster value is left split. For example, clusters 3, 5 | 5 with end after the first 5 grows
    /// to cover all three, and each becomes 3.
    /// </summary>
    void MergeClusters(int start, int end)
    {
        var joined = int.MaxValue;
        for (var i = start; i < end; i++) joined = Math.Min(joined, _units[i].Cluster);
        for (var next = _units[end - 1].Cluster; next != joined; next = _units[end - 1].Cluster)
        {
            if (end >= _count || _units[end].Cluster != next) break;
            end++;
        }
        for (var previous = _units[start].Cluster; previous != joined; previous = _units[start].Cluster)
        {
            if (start <= 0 || _units[start - 1].Cluster != previous) break;
            start--;
        }
        for (var i = start; i < end; i++) _units[i].Cluster = joined;
    }

    /// <summary>
    /// The method is marked readonly but still writes, because it writes through the array
    /// reference and not into the struct's fields.
    /// </summary>
    readonly void Mirror()
    {
        for (var i = 0; i < _count; i++)
        {
            ref var unit = ref _units[i];
            var mirror = UnicodeProperties.GetMirror(unit.CodePoint);
            // Each unit that is not replaced by a mirror the font can render is flagged Mirrored,
            // and Emit turns that flag into plan.MirrorMask.
            if (mirror != unit.CodePoint && _font.HasGlyph(mirror)) unit.CodePoint = mirror;
            else unit.Mirrored = true;
        }
    }

    /// <summary>
    /// Groups each unit with the units flagged IsMark that follow it. A group of one is decomposed
    /// only when the font lacks its glyph. Longer groups prefer the deepest decomposition the font
    /// supports, so that reordering and composition see separate marks.
    /// </summary>
    void Decompose()
    {
        var original = _units.AsSpan(0, _count).ToArray();
        _count = 0;
        for (var i = 0; i < original.Length;)
        {
            var j = i + 1;
            while (j < original.Length && original[j].IsMark) j++;
            // A group that holds a variation selector skips decomposition and is resolved through
            // variant glyph lookups.
            if (j - i > 1 && HasVariationSelector(original.AsSpan(i, j - i)))
                AddVariationCluster(original.AsSpan(i, j - i));
            else for (var k = i; k < j; k++) DecomposeCharacter(original[k], j - i == 1);
            i = j;
        }
    }

    static bool HasVariationSelector(ReadOnlySpan<Unit> units)
    {
        foreach (var unit in units)
            if (OpenTypeShaper.IsVariationSelector(unit.CodePoint)) return true;
        return false;
    }

    /// <summary>
    /// When a code point followed by a selector has a variant glyph, the pair becomes one unit with
    /// that glyph and the selector is consumed. Otherwise each unit, including a selector that
    /// found no variant, gets its default glyph.
    /// </summary>
    void AddVariationCluster(ReadOnlySpan<Unit> units)
    {
        for (var i = 0; i < units.Length; i++)
        {
            var unit = units[i];
            if (i + 1 < units.Length && OpenTypeShaper.IsVariationSelector(units[i + 1].CodePoint))
            {
                var variant = _font.GetGlyphId(unit.CodePoint, units[i + 1].CodePoint);
                if (variant > 0)
                {
                    unit.Glyph = variant;
                    Add(unit);
                    i++;
                    continue;
                }
            }

            unit.Glyph = _font.GetGlyphId(unit.CodePoint);
            Add(unit);
        }
    }

    /// <summary>
    /// `shortest` is true for a unit standing alone. Such a unit keeps a glyph the font already
    /// has.
    /// </summary>
    void DecomposeCharacter(Unit unit, bool shortest)
    {
        var cp = unit.CodePoint;
        var glyph = _font.GetGlyphId(cp);
        if (shortest && glyph > 0) { unit.Glyph = glyph; Add(unit); return; }
        // DecomposeInto adds the parts itself, so a nonzero count means the unit is done.
        // Otherwise the unit is kept whole, with the fallback glyph if the font lacks it.
        if (DecomposeInto(unit, cp, shortest) > 0) return;
        if (glyph == 0) glyph = OpenTypeShaper.Fallback(_font, cp);
        unit.Glyph = glyph;
        Add(unit);
    }

    /// <summary>
    /// Returns the number of units added, or 0 if none were added. A tail of 0 means the code point
    /// maps to a single replacement. A decomposition whose tail has no glyph is rejected outright.
    /// </summary>
    int DecomposeInto(Unit unit, int cp, bool shortest)
    {
        if (!TryDecompose(cp, out var head, out var tail)) return 0;
        var tailGlyph = 0;
        if (tail != 0 && (tailGlyph = _font.GetGlyphId(tail)) == 0) return 0;
        var headGlyph = _font.GetGlyphId(head);

        // In shortest mode a renderable head ends the search one level down.
        if (shortest && headGlyph > 0)
        {
            AddPart(unit, head, headGlyph);
            if (tail != 0) { AddPart(unit, tail, tailGlyph); return 2; }
            return 1;
        }

        // Otherwise the head is decomposed first. For X → (Y, T) with Y → (Z, U), this adds Z, U,
        // T and returns 3. The call falls back to Y, T only when Y cannot be split.
        var deeper = DecomposeInto(unit, head, shortest);
        if (deeper > 0)
        {
            if (tail != 0) { AddPart(unit, tail, tailGlyph); return deeper + 1; }
            return deeper;
        }

        if (headGlyph > 0)
        {
            AddPart(unit, head, headGlyph);
            if (tail != 0) { AddPart(unit, tail, tailGlyph); return 2; }
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Each part copies the source unit's cluster and flags. The mark flag and combining class are
    /// recomputed for the part's own code point.
    /// </summary>
    void AddPart(Unit unit, int cp, int glyph)
    {
        unit.CodePoint = cp;
        unit.Glyph = glyph;
        var category = CharUnicodeInfo.GetUnicodeCategory(cp);
        unit.IsMark = category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
        unit.MarkClass = unit.IsMark ? ModifiedClass(CombiningClass(cp)) : (byte)0;
        Add(unit);
    }

    /// <summary>
    /// Finds each run of units with a nonzero MarkClass and sorts it by class. Arabic and Hebrew
    /// then apply their own adjustments to the sorted run.
    /// </summary>
    void ReorderMarks()
    {
        var i = 0;
        while (i < _count)
        {
            if (_units[i].MarkClass == 0) { i++; continue; }
            var j = i + 1;
            while (j < _count && _units[j].MarkClass != 0) j++;
            if (j - i <= MaxSortedMarks)
            {
                SortMarks(i, j);
                if (_profile == ShapingProfile.Arabic) MoveModifierMarks(i, j);
                else if (_profile == ShapingProfile.Hebrew) SwapHebrewMarks(i, j);
            }
            i = j;
        }
    }

    /// <summary>
    /// Uses insertion sort with a strict comparison, so marks of equal class keep their input
    /// order.
    /// </summary>
    readonly void SortMarks(int start, int end)
    {
        for (var i = start + 1; i < end; i++)
        {
            var unit = _units[i];
            var j = i;
            while (j > start && _units[j - 1].MarkClass > unit.MarkClass)
            {
                _units[j] = _units[j - 1];
                j--;
            }
            _units[j] = unit;
        }
    }

    /// <summary>
    /// For classes 220 and then 230, moves the leading block of modifier marks of that class to the
    /// front of the run. Modifiers of class 230 land after those of class 220. For example, classes
    /// 27, 220m become 220m, 27.
    /// </summary>
    void MoveModifierMarks(int start, int end)
    {
        var i = start;
        // The byte counter goes 220, 230, 240 and then stops, so it never overflows.
        for (var klass = (byte)220; klass <= 230; klass += 10)
        {
            while (i < end && _units[i].MarkClass < klass) i++;
            if (i == end) break;
            // No mark has exactly this class, so the search moves on to the next class from the
            // same position.
            if (_units[i].MarkClass > klass) continue;

            var modifierEnd = i;
            while (modifierEnd < end && _units[modifierEnd].MarkClass == klass && IsModifierMark(_units[modifierEnd].CodePoint))
                modifierEnd++;
            if (i != modifierEnd)
            {
                // Clusters are merged before the move so that the reordered marks share one
                // cluster.
                MergeClusters(start, modifierEnd);
                var modifiers = _units.AsSpan(i, modifierEnd - i).ToArray();
                Array.Copy(_units, start, _units, start + modifiers.Length, i - start);
                modifiers.CopyTo(_units, start);
                start += modifiers.Length;
                i = modifierEnd;
            }
        }
    }

    static bool IsModifierMark(int cp) => cp is 0x654 or 0x655 or 0x658 or 0x6DC or 0x6E3 or 0x6E7 or 0x6E8 or 0x8CA or 0x8CB or 0x8CD or 0x8CE or 0x8CF or 0x8D3 or 0x8F3;

    /// <summary>
    /// Finds the first triple of adjacent marks whose remapped classes are 20–21, 22–23 and 25 or
    /// 220. It swaps the last two and gives both the smaller of their clusters. At most one swap is
    /// done per run.
    /// </summary>
    readonly void SwapHebrewMarks(int start, int end)
    {
        for (var i = start + 2; i < end; i++)
        {
            ref var first = ref _units[i - 2];
            ref var second = ref _units[i - 1];
            ref var third = ref _units[i];
            if (first.MarkClass is >= 20 and <= 21 && second.MarkClass is >= 22 and <= 23 && third.MarkClass is 25 or 220)
            {
                var cluster = Math.Min(second.Cluster, third.Cluster);
                (second, third) = (third, second);
                _units[i - 1].Cluster = cluster;
                _units[i].Cluster = cluster;
                return;
            }
        }
    }

    /// <summary>
    /// Composes in place. `last` is the output length and `starter` is the output index of the
    /// latest unit with MarkClass 0. A composed mark is dropped and its starter is rewritten.
    /// </summary>
    void Compose(bool hebrewForms)
    {
        if (_count < 2) return;
        var starter = 0;
        var last = 1;
        for (var i = 1; i < _count; i++)
        {
            var unit = _units[i];
            // A mark may join the starter if it sits directly after it, or if the previous output
            // unit has a lower class. A composition is kept only when the font has a glyph for it.
            if (unit.IsMark && (starter == last - 1 || _units[last - 1].MarkClass < unit.MarkClass) &&
                (TryCompose(_units[starter].CodePoint, unit.CodePoint, out var composed) ||
                 hebrewForms && LegacyFallback.TryComposeHebrew(_units[starter].CodePoint, unit.CodePoint, out composed)))
            {
                var glyph = _font.GetGlyphId(composed);
                if (glyph > 0)
                {
                    ref var target = ref _units[starter];
                    target.CodePoint = composed;
                    target.Glyph = glyph;
                    // The composed unit keeps the smaller cluster of the two.
                    target.Cluster = Math.Min(target.Cluster, unit.Cluster);
                    continue;
                }
            }
            _units[last++] = unit;
            if (unit.MarkClass == 0) starter = last - 1;
        }
        _count = last;
    }

    /// <summary>
    /// Copies code points and glyphs into parallel arrays for LegacyFallback. Only the glyphs are
    /// copied back.
    /// </summary>
    readonly void ApplyThaiForms()
    {
        var codePoints = new int[_count];
        var glyphs = new int[_count];
        for (var i = 0; i < _count; i++) { codePoints[i] = _units[i].CodePoint; glyphs[i] = _units[i].Glyph; }
        LegacyFallback.ApplyThaiForms(_font, codePoints, glyphs);
        for (var i = 0; i < _count; i++) _units[i].Glyph = glyphs[i];
    }

    /// <summary>
    /// Runs a joining state machine over the units. Each non-transparent unit looks up the entry at
    /// state × ClassCount + class, takes its Current form and may reset the previous
    /// non-transparent unit's form. For example, classes 3, 3, 2 from state 0 yield Initial,
    /// Medial, Final.
    /// </summary>
    readonly void ChooseForms()
    {
        var classes = new int[_count];
        var forms = new JoiningForm[_count];
        for (var i = 0; i < _count; i++) classes[i] = JoiningClass(_units[i].CodePoint);
        var state = 0;
        var previous = -1;
        for (var i = 0; i < _count; i++)
        {
            var klass = classes[i];
            // Transparent units get no form and are skipped, so joining passes across them.
            if (klass == TransparentClass)
            {
                forms[i] = JoiningForm.None;
                continue;
            }
            var entry = StateTable[state * ClassCount + klass];
            // An entry whose Previous has underlying value 0 leaves the earlier unit's form
            // unchanged.
            if ((byte)entry.Previous != 0 && previous >= 0) forms[previous] = entry.Previous;
            forms[i] = entry.Current;
            previous = i;
            state = entry.Next;
        }
        for (var i = 0; i < _count; i++) _units[i].Form = forms[i];
    }

    /// <summary>
    /// Searches sorted, disjoint ranges from JoiningStarts to JoiningEnds. Unlisted nonspacing
    /// marks, enclosing marks and format characters are transparent. Everything else unlisted is
    /// class 0.
    /// </summary>
    static int JoiningClass(int cp)
    {
        var starts = ShapingTables.JoiningStarts;
        var low = 0;
        var high = starts.Length - 1;
        while (low <= high)
        {
            // The unsigned shift keeps the midpoint correct even if low + high wraps past
            // int.MaxValue.
            var mid = (low + high) >>> 1;
            if (cp < starts[mid]) { high = mid - 1; continue; }
            if (cp > ShapingTables.JoiningEnds[mid]) { low = mid + 1; continue; }
            return ShapingTables.JoiningValues[mid];
        }
        return CharUnicodeInfo.GetUnicodeCategory(cp) is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Format ? TransparentClass : 0;
    }

    /// <summary>
    /// This is the row width of StateTable. TransparentClass lies one past the last column and is
    /// filtered out before any lookup.
    /// </summary>
    const int ClassCount = 6;
    const int TransparentClass = 6;

    /// <summary>
    /// GDEF glyph classes are used only when the font defines them. Otherwise a nonspacing mark
    /// that is not ignorable gets class 3 and all other glyphs get class 1.
    /// </summary>
    readonly void Emit(GlyphBuffer buffer, OpenTypeShaper.ShapingPlan plan)
    {
        var gdef = _font.Layout.Gdef is { HasGlyphClasses: true } value ? value : null;
        for (var i = 0; i < _count; i++)
        {
            ref var unit = ref _units[i];
            // Control characters without a glyph are dropped and never reach the buffer.
            if (IsControl(unit.CodePoint) && unit.Glyph == 0) continue;
            var category = CharUnicodeInfo.GetUnicodeCategory(unit.CodePoint);
            var flags = Flags(unit.CodePoint);
            // A combining grapheme joiner that keeps no marks apart is not ignorable.
            if (unit.CodePoint == 0x034F && KeepsNoMarksApart(i)) flags &= ~GlyphFlags.Ignorable;
            var unicodeMark = category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

            var glyph = new GlyphInfo
            {
                Glyph = unit.Glyph,
                Cluster = unit.Cluster,
                Flags = flags,
                JoiningMask = plan.JoiningMask(unit.Form) | (unit.Mirrored ? plan.MirrorMask : 0),
                UnicodeMark = unicodeMark,
                PositionClass = unicodeMark ? LegacyFallback.PositionClass(unit.CodePoint, category) : (byte)0,
                StretchContext = (flags & GlyphFlags.Ignorable) != 0 || OpenTypeShaper.InWord(category),
            };
            if (gdef is not null)
            {
                glyph.GlyphClass = gdef.GlyphClass(unit.Glyph);
                glyph.MarkAttachClass = gdef.MarkAttachClass(unit.Glyph);
            }
            else
            {
                var mark = category == UnicodeCategory.NonSpacingMark;
                glyph.GlyphClass = mark && (flags & GlyphFlags.Ignorable) == 0 ? 3 : 1;
            }
            buffer.Add(glyph);
        }
    }

    /// <summary>
    /// True only when the unit has neighbours on both sides and the next one has class 0 or a class
    /// no lower than the previous one's. In that case removing the joiner would not change the mark
    /// order.
    /// </summary>
    readonly bool KeepsNoMarksApart(int i) =>
        i > 0 && i + 1 < _count &&
        (_units[i + 1].MarkClass == 0 || _units[i - 1].MarkClass <= _units[i + 1].MarkClass);

    static bool IsControl(int cp) => cp < 32 || cp == 127;

    /// <summary>
    /// Default-ignorable code points get Ignorable. ZWNJ and ZWJ are also tagged. The combining
    /// grapheme joiner, U+180B–U+180D, U+180F and tag characters are also Hidden.
    /// </summary>
    static GlyphFlags Flags(int cp)
    {
        // 173 is the smallest value IsDefaultIgnorable accepts, so this check skips the pattern
        // match for lower code points.
        if (cp >= 173 && IsDefaultIgnorable(cp))
        {
            var flags = GlyphFlags.Ignorable;
            if (cp == 0x200C) flags |= GlyphFlags.Zwnj;
            else if (cp == 0x200D) flags |= GlyphFlags.Zwj;
            else if (cp == 0x034F || cp is >= 0x180B and <= 0x180D or 0x180F ||
                     cp >= 0xE0020 && cp <= 0xE007F) flags |= GlyphFlags.Hidden;
            return flags;
        }
        return GlyphFlags.None;
    }

    static bool IsDefaultIgnorable(int cp) => cp is 173 or 847 or 1564 or >= 4447 and <= 4448
        or >= 6068 and <= 6069 or >= 6155 and <= 6159 or >= 8203 and <= 8207
        or >= 8234 and <= 8238 or >= 8288 and <= 8303 or 12644 or >= 65024 and <= 65039
        or 65279 or 65440 or >= 65520 and <= 65528 or >= 113824 and <= 113827
        or >= 119155 and <= 119162 or >= 917504 and <= 921599;

    /// <summary>
    /// Binary search over sorted ranges from ClassStarts to ClassEnds. Unlisted code points have
    /// class 0.
    /// </summary>
    internal static int CombiningClass(int cp)
    {
        var starts = ShapingTables.ClassStarts;
        var low = 0;
        var high = starts.Length - 1;
        while (low <= high)
        {
            var mid = (low + high) >>> 1;
            if (cp < starts[mid]) { high = mid - 1; continue; }
            if (cp > ShapingTables.ClassEnds[mid]) { low = mid + 1; continue; }
            return ShapingTables.ClassValues[mid];
        }
        return 0;
    }

    /// <summary>
    /// Remaps raw classes 10–35 and 103 to the order used for sorting. All other values pass
    /// through unchanged. For example, 10 becomes 22 and 22 becomes 25, so a raw class 22 mark now
    /// sorts after a raw class 10 mark.
    /// </summary>
    internal static byte ModifiedClass(int value) => value switch
    {
        10 => 22, 11 => 15, 12 => 16, 13 => 17, 14 => 23, 15 => 18,
        16 => 19, 17 => 20, 18 => 21, 19 => 14, 20 => 24, 21 => 12,
        22 => 25, 23 => 13, 24 => 10, 25 => 11, 26 => 26, 27 => 28,
        28 => 29, 29 => 30, 30 => 31, 31 => MaxSortedMarks, 32 => 33,
        33 => 27, 34 => 34, 35 => 35, 103 => 3,
        _ => (byte)value,
    };

    /// <summary>
    /// DecompositionCodePoints must be sorted for the binary search. A tail of 0 marks a
    /// single-code-point mapping.
    /// </summary>
    static bool TryDecompose(int cp, out int head, out int tail)
    {
        var index = ShapingTables.DecompositionCodePoints.BinarySearch(cp);
        if (index >= 0)
        {
            head = ShapingTables.DecompositionFirst[index];
            tail = ShapingTables.DecompositionSecond[index];
            return true;
        }
        head = 0;
        tail = 0;
        return false;
    }

    /// <summary>
    /// CompositionKeys holds flat (first, second) pairs, and pair k maps to CompositionValues[k].
    /// The scan is linear and the first match wins.
    /// </summary>
    static bool TryCompose(int first, int second, out int composed)
    {
        var keys = ShapingTables.CompositionKeys;
        for (var i = 0; i < keys.Length; i += 2)
        {
            if (keys[i] == first && keys[i + 1] == second)
            {
                composed = ShapingTables.CompositionValues[i / 2];
                return true;
            }
        }
        composed = 0;
        return false;
    }

    /// <summary>
    /// There are 7 states of 6 class columns each. Column 0 always returns to state 0 with no form
    /// assigned.
    /// </summary>
    static readonly JoinEntry[] StateTable =
    [
        new(JoiningForm.None, JoiningForm.None, 0), new(JoiningForm.None, JoiningForm.Isolated, 2), new(JoiningForm.None, JoiningForm.Isolated, 1), new(JoiningForm.None, JoiningForm.Isolated, 2), new(JoiningForm.None, JoiningForm.Isolated, 1), new(JoiningForm.None, JoiningForm.Isolated, 6),
        new(JoiningForm.None, JoiningForm.None, 0), new(JoiningForm.None, JoiningForm.Isolated, 2), new(JoiningForm.None, JoiningForm.Isolated, 1), new(JoiningForm.None, JoiningForm.Isolated, 2), new(JoiningForm.None, JoiningForm.Final2, 5), new(JoiningForm.None, JoiningForm.Isolated, 6),
        new(JoiningForm.None, JoiningForm.None, 0), new(JoiningForm.None, JoiningForm.Isolated, 2), new(JoiningForm.Initial, JoiningForm.Final, 1), new(JoiningForm.Initial, JoiningForm.Final, 3), new(JoiningForm.Initial, JoiningForm.Final, 4), new(JoiningForm.Initial, JoiningForm.Final, 6),
        new(JoiningForm.None, JoiningForm.None, 0), new(JoiningForm.None, JoiningForm.Isolated, 2), new(JoiningForm.Medial, JoiningForm.Final, 1), new(JoiningForm.Medial, JoiningForm.Final, 3), new(JoiningForm.Medial, JoiningForm.Final, 4), new(JoiningForm.Medial, JoiningForm.Final, 6),
        new(JoiningForm.None, JoiningForm.None, 0), new(JoiningForm.None, JoiningForm.Isolated, 2), new(JoiningForm.Medial2, JoiningForm.Isolated, 1), new(JoiningForm.Medial2, JoiningForm.Isolated, 2), new(JoiningForm.Medial2, JoiningForm.Final2, 5), new(JoiningForm.Medial2, JoiningForm.Isolated, 6),
        new(JoiningForm.None, JoiningForm.None, 0), new(JoiningForm.None, JoiningForm.Isolated, 2), new(JoiningForm.Isolated, JoiningForm.Isolated, 1), new(JoiningForm.Isolated, JoiningForm.Isolated, 2), new(JoiningForm.Isolated, JoiningForm.Final2, 5), new(JoiningForm.Isolated, JoiningForm.Isolated, 6),
        new(JoiningForm.None, JoiningForm.None, 0), new(JoiningForm.None, JoiningForm.Isolated, 2), new(JoiningForm.None, JoiningForm.Isolated, 1), new(JoiningForm.None, JoiningForm.Isolated, 2), new(JoiningForm.None, JoiningForm.Final3, 5), new(JoiningForm.None, JoiningForm.Isolated, 6),
    ];

    /// <summary>
    /// Previous is the form to assign back to the last non-transparent unit, Current is the form
    /// for this unit and Next is the following state.
    /// </summary>
    readonly record struct JoinEntry(JoiningForm Previous, JoiningForm Current, byte Next);

    /// <summary>
    /// Cluster is a UTF-16 offset. Glyph stays 0 until Decompose resolves it. MarkClass holds the
    /// remapped class from ModifiedClass.
    /// </summary>
    struct Unit
    {
        public int CodePoint;
        public int Cluster;
        public int Glyph;
        public byte MarkClass;
        public bool IsMark;
        public bool Mirrored;
        public JoiningForm Form;
    }
}
