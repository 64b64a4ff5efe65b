using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>The GSUB lookup types of <see cref="OtlApplier"/>.</summary>
internal sealed partial class OtlApplier
{
    // Applies one GSUB subtable of the resolved type at i; returns the index to resume at, or -1.
    private int ApplyGsub(int type, int sub, int i, int depth)
    {
        // Extension (7) has no case, since the type passed is already resolved; any other unknown
        // type yields -1, the same as an uncovered glyph.
        switch (type)
        {
            case OtlTypes.SubstSingle:
                return SingleSubst(sub, i);
            case OtlTypes.SubstMultiple:
                return MultipleSubst(sub, i);
            case OtlTypes.SubstAlternate:
                return AlternateSubst(sub, i);
            case OtlTypes.SubstLigature:
                return Ligature(sub, i);
            case OtlTypes.SubstContext:
                return Context(sub, i, depth);
            case OtlTypes.SubstChainContext:
                return ChainContext(sub, i, depth);
            case OtlTypes.SubstReverseChain:
                return ReverseChain(sub, i);
            default:
                return -1;
        }
    }

    private int SingleSubst(int sub, int i)
    {
        var data = Data;
        int glyph = _buffer[i].Glyph;
        ushort format = BigEndian.U16(data, sub);
        int coverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), glyph);
        if (coverage < 0) return -1;
        int result;
        // For example, glyph 5 with a stored delta of 0xFFF9 (-7) becomes 65534, not -2.
        if (format == 1)
        {
            // Format 1 adds a delta modulo 65536.
            result = (glyph + (short)BigEndian.U16(data, sub + 4)) & 0xFFFF;
        }
        else if (format == 2)
        {
            // The coverage index must be below the declared glyph count, so the substitute array
            // is never read past its end.
            if (coverage >= BigEndian.U16(data, sub + 4)) return -1;
            result = BigEndian.U16(data, sub + 6 + 2 * coverage);
        }
        else return -1;
        SetGlyph(i, result);
        return i + 1;
    }

    private int MultipleSubst(int sub, int i)
    {
        var data = Data;
        int coverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), _buffer[i].Glyph);
        if (coverage < 0 || coverage >= BigEndian.U16(data, sub + 4)) return -1;
        int sequence = sub + BigEndian.U16(data, sub + 6 + 2 * coverage);
        ushort count = BigEndian.U16(data, sequence);
        // A sequence of one glyph is a plain replacement and leaves the buffer length unchanged.
        if (count == 1)
        {
            SetGlyph(i, BigEndian.U16(data, sequence + 2));
            return i + 1;
        }
        // The buffer grows by count - 1 glyphs; when it cannot, the lookup is skipped rather than
        // applied in part.
        if (!_buffer.CanGrow(count - 1)) return -1;
        // Counts of up to 64 use the stack and larger ones the heap; a ushort count is at most
        // 65535.
        Span<int> glyphs = count <= 64 ? stackalloc int[count] : new int[count];
        for (int k = 0; k < count; k++) glyphs[k] = BigEndian.U16(data, sequence + 2 + 2 * k);
        _buffer.ReplaceWithMany(i, glyphs);
        for (int k = 0; k < count; k++)
        {
            SetGlyph(i + k, glyphs[k]);
            _buffer[i + k].Flags |= GlyphFlags.Multiplied;
        }
        // The caller resumes after all the inserted glyphs, e.g. one glyph split into 3 at index 4
        // resumes at 7.
        return i + count;
    }

    private int AlternateSubst(int sub, int i)
    {
        var data = Data;
        int coverage = Otl.Coverage(data, sub + BigEndian.U16(data, sub + 2), _buffer[i].Glyph);
        if (coverage < 0 || coverage >= BigEndian.U16(data, sub + 4)) return -1;
        int set = sub + BigEndian.U16(data, sub + 6 + 2 * coverage);
        ushort count = BigEndian.U16(data, set);
        // The feature value picks the alternate, 1 for the first.
        if (_value < 1 || _value > count) return -1;
        // Value 2 reads the entry at set + 4, the second alternate after the count.
        SetGlyph(i, BigEndian.U16(data, set + 2 + 2 * (_value - 1)));
        return i + 1;
    }
}
