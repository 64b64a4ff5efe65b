/*
 * Reads the header shared by GSUB and GPOS and turns scripts, a language and requested features
 * into the ordered list of lookups to apply. FindLangSys yields the language system offset that
 * CollectLookups takes, and LookupOffset turns each returned lookup index into a position for a
 * reader. CollectLookups consults FindFeatureSubstitution and AlternateFeature so that feature
 * variations can swap in other feature tables for the given coordinates. Every offset the class
 * keeps or returns is an absolute position in Data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>
/// A lookup the plan applies, with its ignore mask and feature value.
/// </summary>
/// <param name="Index">The lookup's index in the list.</param>
/// <param name="Mask">Glyphs carrying none of these bits are skipped.
/// </param>
/// <param name="Value">Stamped onto glyphs it replaces.</param>
/// <param name="AutoZwj">Whether its matches join the across-ZWJ and
/// emoji passes.</param>
internal readonly record struct LookupRef(
    int Index, ulong Mask, int Value = 1, bool AutoZwj = true);

/// <summary>
/// A feature the caller asks for, with the mask bit it maps to.
/// </summary>
internal readonly record struct PlanFeature(uint Tag, ulong Mask, int Value);

/// <summary>
/// Lookup lists, common to GSUB and GPOS.
/// </summary>
internal sealed class OtlTable
{
    private readonly int _scriptList;
    private readonly int _featureList;
    private readonly int _featureVariations;

    public OtlTable(ReadOnlyMemory<byte> data, bool isGpos)
    {
        Data = data;
        IsGpos = isGpos;
        ReadOnlySpan<byte> span = data.Span;
        // The minor version decides whether the header carries a 32-bit feature variations offset
        // at byte 10; version 1.0 headers leave it 0.
        ushort minor = BigEndian.U16(span, 2);
        _scriptList = Otl.Offset16(span, 0, 4);
        _featureList = Otl.Offset16(span, 0, 6);
        LookupList = Otl.Offset16(span, 0, 8);
        if (minor >= 1 && span.Length >= 14)
        {
            _featureVariations = BigEndian.Offset32(span, 10);
        }

        // A table without a lookup list reports zero lookups, so every LookupOffset call on it
        // throws.
        LookupCount = LookupList == 0
            ? 0 : BigEndian.U16(span, LookupList);
    }

    /// <summary>
    /// The whole table, the same memory the offsets refer to, so each
    /// lookup gets its own reader.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>
    /// Whether these are gpos lookups rather than gsub ones.
    /// </summary>
    public bool IsGpos { get; }

    /// <summary>
    /// The lookup list's offset, for opening a reader on one lookup.
    /// </summary>
    public int LookupList { get; }

    public int LookupCount { get; }

    /// <summary>
    /// Where one lookup starts, for opening a reader on it.
    /// </summary>
    public int LookupOffset(int index)
    {
        // The unsigned comparison rejects negative indices as well as those at or beyond the
        // count.
        if ((uint)index >= (uint)LookupCount)
        {
            throw new InvalidDataException(
                $"A lookup index ({index}) is out of range.");
        }

        // Lookup offsets are 16-bit values relative to the lookup list.
        return LookupList + BigEndian.U16(
            Data.Span, LookupList + 2 + 2 * index);
    }

    /// <summary>
    /// Whether the font has a script at all.
    /// </summary>
    public bool HasScript(uint script)
    {
        if (_scriptList == 0)
        {
            return false;
        }

        ReadOnlySpan<byte> span = Data.Span;
        ushort count = BigEndian.U16(span, _scriptList);
        // Script records are six bytes: a four-byte tag and a 16-bit offset.
        for (int index = 0; index < count; index++)
        {
            if (BigEndian.TagValue(span, _scriptList + 2 + 6 * index) ==
                script)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the font has a feature at all.
    /// </summary>
    public bool HasFeature(uint tag)
    {
        if (_featureList == 0)
        {
            return false;
        }

        ReadOnlySpan<byte> span = Data.Span;
        ushort count = BigEndian.U16(span, _featureList);
        for (int index = 0; index < count; index++)
        {
            // Stops once a record's tag would run past the end of the data instead of reading
            // beyond it.
            if (_featureList + 6 + 6 * index > span.Length)
            {
                break;
            }

            if (BigEndian.TagValue(span, _featureList + 2 + 6 * index) ==
                tag)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The language system to use, the offset of it from the start of
    /// the table, or -1 for none.
    /// </summary>
    public int FindLangSys(ReadOnlySpan<uint> scripts, uint language)
    {
        if (_scriptList == 0)
        {
            return -1;
        }

        ReadOnlySpan<byte> span = Data.Span;
        ushort scriptCount = BigEndian.U16(span, _scriptList);
        // Scripts are tried in the caller's order, so the first one the font has decides the
        // result.
        foreach (uint script in scripts)
        {
            for (int index = 0; index < scriptCount; index++)
            {
                int record = _scriptList + 2 + 6 * index;
                if (BigEndian.TagValue(span, record) != script)
                {
                    continue;
                }

                int table = _scriptList + BigEndian.U16(span, record + 4);
                ushort systems = BigEndian.U16(span, table + 2);
                // A language of 0 skips the language records and goes straight to the default.
                if (language != 0)
                {
                    for (int i = 0; i < systems; i++)
                    {
                        int langRecord = table + 4 + 6 * i;
                        if (BigEndian.TagValue(span, langRecord) == language)
                        {
                            return table + BigEndian.U16(
                                span, langRecord + 4);
                        }
                    }
                }

                // Without a matching language the script's default language system is used, and
                // without one the first language record's system; a script with neither falls
                // through to later records and scripts.
                ushort defaultLang = BigEndian.U16(span, table);
                if (defaultLang != 0)
                {
                    return table + defaultLang;
                }

                if (systems > 0)
                {
                    // table + 8 is the offset field of the first language record, which starts at
                    // table + 4 with its tag.
                    return table + BigEndian.U16(span, table + 8);
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// The lookups the enabled features select, each once with the mask
    /// and value the features that selected it load.
    /// </summary>
    public List<LookupRef> CollectLookups(
        int langSys, IReadOnlyList<PlanFeature> features,
        ReadOnlySpan<int> coords,
        ReadOnlySpan<uint> globalSearch = default,
        bool includeRequired = true, bool autoZwj = true)
    {
        List<LookupRef> result = new List<LookupRef>();
        // && binds tighter than ||, so the result is empty when there is no feature list, or when
        // there is neither a language system nor a global search list.
        if (langSys < 0 && globalSearch.IsEmpty || _featureList == 0)
        {
            return result;
        }

        ReadOnlySpan<byte> span = Data.Span;
        ushort featureCount = BigEndian.U16(span, _featureList);
        // -1 when no feature variation record matches the coordinates.
        int substitution = FindFeatureSubstitution(coords);

        // Maps each lookup index to the mask and value it will carry; a lookup reached from
        // several features is merged into one entry.
        Dictionary<int, (ulong Mask, int Value)> masks =
            new Dictionary<int, (ulong, int)>();
        void AddFeature(int featureIndex, bool required)
        {
            ReadOnlySpan<byte> u = Data.Span;
            if (featureIndex >= featureCount)
            {
                return;
            }

            int record = _featureList + 2 + 6 * featureIndex;
            uint tag = BigEndian.TagValue(u, record);
            ulong mask = 0;
            int value = 1;
            bool enabled = required;
            // Every requested feature with this tag adds its mask bits, and the last matching
            // one's value is kept.
            foreach (PlanFeature feature in features)
            {
                if (feature.Tag == tag)
                {
                    mask |= feature.Mask;
                    value = feature.Value;
                    enabled = true;
                }
            }

            // A non-required feature runs only if the caller asked for it with some mask bits; a
            // required feature runs even unrequested, and its mask becomes all ones.
            if (!enabled || (!required && mask == 0))
            {
                return;
            }

            if (required)
            {
                mask = ulong.MaxValue;
            }

            // Feature table offsets are relative to the feature list; a matching feature variation
            // may replace the table with an alternate one.
            int table = _featureList + BigEndian.U16(u, record + 4);
            if (substitution >= 0)
            {
                int alternate = AlternateFeature(substitution, featureIndex);
                if (alternate >= 0)
                {
                    table = alternate;
                }
            }

            // A feature table holds a 16-bit params offset, then the lookup count and the lookup
            // indices.
            ushort lookupCount = BigEndian.U16(u, table + 2);
            for (int index = 0; index < lookupCount; index++)
            {
                ushort lookup = BigEndian.U16(u, table + 4 + 2 * index);
                // Lookup indices beyond the lookup list are ignored.
                if (lookup >= LookupCount)
                {
                    continue;
                }

                // Merging ORs the masks and keeps the value of the first feature that added the
                // lookup: masks 0x1 then 0x4 give 0x5.
                masks[lookup] = masks.TryGetValue(lookup, out var existing)
                    ? (existing.Mask | mask, existing.Value)
                    : (mask, value);
            }
        }

        HashSet<uint> taken = new HashSet<uint>();
        if (langSys >= 0)
        {
            // A required feature index of 0xffff means the language system has none.
            ushort required = BigEndian.U16(span, langSys + 2);
            if (required != 0xffff && includeRequired)
            {
                AddFeature(required, true);
            }

            ushort enabled = BigEndian.U16(span, langSys + 4);
            for (int index = 0; index < enabled; index++)
            {
                ushort featureIndex =
                    BigEndian.U16(span, langSys + 6 + 2 * index);
                AddFeature(featureIndex, false);
                if (featureIndex < featureCount)
                {
                    // Tags the language system lists are recorded even when the caller did not
                    // enable them, so the global search below never adds them from another record.
                    taken.Add(BigEndian.TagValue(
                        span, _featureList + 2 + 6 * featureIndex));
                }
            }
        }

        // Each global tag not in the language system takes the first feature record in the whole
        // feature list with that tag.
        foreach (uint tag in globalSearch)
        {
            if (taken.Contains(tag))
            {
                continue;
            }

            for (int index = 0; index < featureCount; index++)
            {
                if (BigEndian.TagValue(
                        span, _featureList + 2 + 6 * index) == tag)
                {
                    AddFeature(index, false);
                    break;
                }
            }
        }

        // Sorting by lookup index puts the lookups in lookup-list order, whatever order the
        // features were listed or added in.
        foreach (var pair in masks.OrderBy(p => p.Key))
        {
            (int index, (ulong Mask, int Value) feature) = pair;
            result.Add(new LookupRef(
                index, feature.Mask, feature.Value, autoZwj));
        }

        return result;
    }

    private int FindFeatureSubstitution(ReadOnlySpan<int> coords)
    {
        if (_featureVariations == 0)
        {
            return -1;
        }

        ReadOnlySpan<byte> span = Data.Span;
        // The count sits after the 32-bit version; each eight-byte record holds a condition set
        // offset and a substitution table offset, both relative to the feature variations table.
        int count = BigEndian.Offset32(span, _featureVariations + 4);
        for (int index = 0; index < count; index++)
        {
            int record = _featureVariations + 8 + 8 * index;
            int conditionsAt = BigEndian.Offset32(span, record);
            int substitutionsAt = BigEndian.Offset32(span, record + 4);
            // Records are tried in order and the first whose conditions all hold decides, even
            // when its substitution offset is 0 and so yields no substitution.
            if (!ConditionsMatch(
                    span, conditionsAt == 0
                        ? -1 : _featureVariations + conditionsAt, coords))
            {
                continue;
            }

            return substitutionsAt == 0
                ? -1 : _featureVariations + substitutionsAt;
        }

        return -1;
    }

    private static bool ConditionsMatch(
        ReadOnlySpan<byte> span, int conditionSet, ReadOnlySpan<int> coords)
    {
        // A null condition set offset arrives as -1 and matches any coordinates.
        if (conditionSet < 0)
        {
            return true;
        }

        ushort count = BigEndian.U16(span, conditionSet);
        for (int index = 0; index < count; index++)
        {
            int at = conditionSet + BigEndian.Offset32(
                span, conditionSet + 2 + 4 * index);
            // Only condition format 1, an axis range, is understood; any other format makes the
            // whole set fail.
            if (BigEndian.U16(span, at) != 1)
            {
                return false;
            }

            ushort axis = BigEndian.U16(span, at + 2);
            short min = BigEndian.I16(span, at + 4);
            short max = BigEndian.I16(span, at + 6);
            // Coordinates are compared directly with the stored 16-bit bounds, so they must be in
            // the same units; an axis with no coordinate counts as 0, and the range is inclusive:
            // bounds -16384 and 0 accept a coordinate of 0.
            int coord = axis < coords.Length ? coords[axis] : 0;
            if (coord < min || coord > max)
            {
                return false;
            }
        }

        return true;
    }

    private int AlternateFeature(int substitution, int featureIndex)
    {
        ReadOnlySpan<byte> span = Data.Span;
        // The substitution table starts with a 32-bit version, then the count; records are six
        // bytes, a feature index and a 32-bit offset to the alternate feature table, relative to
        // the substitution table.
        ushort count = BigEndian.U16(span, substitution + 4);
        for (int index = 0; index < count; index++)
        {
            int record = substitution + 6 + 6 * index;
            if (BigEndian.U16(span, record) == featureIndex)
            {
                return substitution + BigEndian.Offset32(span, record + 2);
            }
        }

        // -1 leaves the feature on its own table.
        return -1;
    }
}
