/*
 * Loads a compressed binary pack of predefined CMaps from the assembly's resources, indexes each
 * record by name, and builds a CMap for a name on request. Parse walks every record once to check
 * its bytes and keeps only the byte offset for each name; later lookups decode a record again from
 * that offset. Get merges the codespaces along the parent chain and the CID entries of the record,
 * its base and its parents, then caches the CMap it builds. Entries from a base stored in a UTF-16
 * or UTF-8 form are cut into ranges whose encoded codes stay contiguous.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Extract.FontDecoding;

sealed class PredefinedCMaps
{
    /// <summary>
    /// When the feature switch is on, the embedded pack is parsed only once, inside EmbeddedData.
    /// </summary>
    public static PredefinedCMaps? Current => IsSupported ? EmbeddedData.Value : LegacyCodeTables.Loaded?.CMaps;

    internal const string SwitchName = "Garrarix.Pdf.PredefinedCMaps";
    internal const string ResourceName = "Garrarix.Pdf.Extract.PredefinedCMaps.bin";
    internal static ReadOnlySpan<byte> Magic => "AZCMAP01"u8;
    private const int MaxDepth = 8;
    private static readonly string[] Orderings = ["GB1", "CNS1", "Japan1", "Korea1"];

    /// <summary>
    /// True unless the AppContext switch is explicitly set to false, so a missing switch keeps the
    /// embedded data in use.
    /// </summary>
    [FeatureSwitchDefinition(SwitchName)]
    internal static bool IsSupported =>
        !AppContext.TryGetSwitch(SwitchName, out bool b) || b;

    private readonly byte[] _data;
    private readonly Dictionary<string, int> _offsets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CMap> _maps = new(StringComparer.Ordinal);

    private PredefinedCMaps(byte[] data) => _data = data;

    /// <summary>The names of the CMaps the data holds.</summary>
    public IEnumerable<string> Names => _offsets.Keys;

    /// <summary>Reads a pack the tool wrote. Throws when the bytes are not one of this version.</summary>
    public static PredefinedCMaps Parse(ReadOnlySpan<byte> data)
    {
        if (!data.StartsWith(Magic) || data.Length < Magic.Length + 2)
            throw new InvalidDataException("The bytes are not predefined CMap data of this version.");
        PredefinedCMaps p = new(data.ToArray());
        // The record count is a little-endian 16-bit value that follows the magic bytes.
        int count = data[Magic.Length] | data[Magic.Length + 1] << 8;
        int position = Magic.Length + 2;
        for (int i = 0; i < count; i++)
        {
            int at = position;
            // Decoding each record in full here checks all its bytes up front, so later reads from
            // a stored offset meet bytes that were already checked; a repeated name keeps the
            // later offset.
            Record record = Record.Read(p._data, ref position, decodeEntries: true);
            p._offsets[record.Name] = at;
        }
        // every parent and base a record names has to be one the data holds
        foreach (int at in p._offsets.Values)
        {
            int recordPosition = at;
            Record record = Record.Read(p._data, ref recordPosition, decodeEntries: false);
            if (record.Parent.Length > 0 && !p._offsets.ContainsKey(record.Parent) ||
                record.Base.Length > 0 && !p._offsets.ContainsKey(record.Base))
                throw new InvalidDataException("The predefined CMap " + record.Name +
                    " refers to a CMap the data does not hold.");
        }
        return p;
    }

    public bool Contains(string name) => _offsets.ContainsKey(name);

    /// <summary>The ordering a name was built with, or null when it is not here.</summary>
    public string? OrderingOf(string name) =>
        _offsets.TryGetValue(name, out int offset) ? Orderings[ReadRecord(offset).Ordering] : null;

    /// <summary>The CMap for a name, built once; null when the name is not here.</summary>
    public CMap? Get(string name)
    {
        if (!_offsets.ContainsKey(name)) return null;
        // The lock guards only the cache; _offsets is written only during Parse, so it is read
        // here without the lock.
        lock (_maps)
            return _maps.TryGetValue(name, out CMap? cMap)
                ? cMap
                : _maps[name] = CMap.FromPredefined(ReadRecord(_offsets[name]).Vertical,
                    Codespaces(name), Entries(name, depth: 0));
    }

    private Record ReadRecord(int offset)
    {
        int position = offset;
        return Record.Read(_data, ref position, decodeEntries: true);
    }

    /// <summary>The codespace ranges of the name and its parent chain, first in front.</summary>
    internal List<(int Length, int From, int To)> Codespaces(string name)
    {
        var results = new List<(int, int, int)>();
        // The walk stops at an empty parent name or after MaxDepth records, so a parent loop
        // cannot run forever; the first copy of a repeated range is the one kept.
        for (int depth = 0; name.Length > 0 && depth < MaxDepth; depth++)
        {
            Record record = ReadRecord(_offsets[name]);
            foreach (var codespace in record.Codespaces)
                if (!results.Contains(codespace)) results.Add(codespace);
            name = record.Parent;
        }
        return results;
    }

    /// <summary>The entries of the name and of what it uses.</summary>
    internal List<CidEntry> Entries(string name, int depth)
    {
        var results = new List<CidEntry>();
        if (depth >= MaxDepth) return results;      // a loop or absurd depth
        Record record = ReadRecord(_offsets[name]);
        results.AddRange(record.Entries);
        // Base entries come after the record's own entries and before its parents' entries, and
        // are recoded according to the record's form.
        if (record.Base.Length > 0)
            foreach (CidEntry entry in Entries(record.Base, depth + 1))
                switch (record.Form)
                {
                    // the base carries its codes in its own form — take them apart
                    case 1: Utf16(entry, results); break;
                    case 2: Utf8(entry, results); break;
                    default: results.Add(entry); break;
                }
        if (record.Parent.Length > 0)
            results.AddRange(Entries(record.Parent, depth + 1));     // after: first wins
        return results;
    }

    /// <summary>
    /// Low and High bound a closed range of codes; Cid is the CID of Low, and Constant means every
    /// code in the range maps to that same CID.
    /// </summary>
    internal readonly record struct CidEntry(long Low, long High, int Cid, bool Constant);

    private sealed record Record(string Name, int Ordering, bool Vertical, string Parent, string Base,
        int Form, List<(int Length, int From, int To)> Codespaces, List<CidEntry> Entries)
    {
        public static Record Read(byte[] data, ref int position, bool decodeEntries)
        {
            string name = ReadName(data, ref position);
            if (name.Length == 0) throw Invalid();
            byte ordering = ReadByte(data, ref position);
            byte flags = ReadByte(data, ref position);
            string parent = ReadName(data, ref position);
            string baseName = ReadName(data, ref position);
            byte form = ReadByte(data, ref position);
            // Ordering must index Orderings, form must be 0 to 2, and a recoding form needs a base
            // to apply to.
            if (ordering >= Orderings.Length || form > 2 || form != 0 && baseName.Length == 0) throw Invalid();
            byte codespaces = ReadByte(data, ref position);
            var spaces = new List<(int, int, int)>(codespaces);
            for (int i = 0; i < codespaces; i++)
            {
                byte length = ReadByte(data, ref position);
                uint from = ReadUInt32(data, ref position);
                uint to = ReadUInt32(data, ref position);
                if (length is < 1 or > 4) throw Invalid();
                spaces.Add((length, (int)from, (int)to));
            }
            ulong ranges = ReadNumber(data, ref position);
            // Each range takes at least three bytes, so a count larger than the bytes left is
            // rejected before it sizes the list.
            if (ranges > (ulong)(data.Length - position)) throw Invalid();
            var entries = new List<CidEntry>(decodeEntries ? (int)ranges : 0);
            ulong low = 0;
            long cid = 0;
            for (ulong i = 0; i < ranges; i++)
            {
                // Lows are stored as increases over the previous range's low.
                low += ReadNumber(data, ref position);
                ulong gap = ReadNumber(data, ref position);
                ulong delta = ReadNumber(data, ref position);
                // Bit 0 of gap is the constant flag, and the rest is High minus Low; for example,
                // gap 9 gives a constant range four codes long past its low.
                bool constant = (gap & 1) != 0;
                ulong high = low + (gap >> 1);
                // Delta is zigzag-coded relative to the CID that would follow the previous range,
                // so delta 3 gives -2 and delta 4 gives +2; with cid 100 these yield first 98 and
                // 102.
                long first = cid + ((long)delta >>> 1 ^ -((long)delta & 1));
                if (high > uint.MaxValue || first is < 0 or > 0xFFFF) throw Invalid();
                // The next expected CID follows a constant range's single CID or a changing
                // range's last CID.
                cid = constant ? first + 1 : first + (long)(high - low) + 1;
                if (decodeEntries && (int)low <= (int)high)
                    entries.Add(new((int)low, (int)high, (int)first, constant));
            }
            return new(name, ordering, (flags & 1) != 0, parent, baseName, form, spaces, entries);
        }

        private static byte ReadByte(byte[] data, ref int position)
        {
            if (position >= data.Length) throw Invalid();
            return data[position++];
        }

        private static uint ReadUInt32(byte[] data, ref int position)
        {
            if (data.Length - position < 4) throw Invalid();
            // The four bytes are read in little-endian order.
            int r = data[position] | data[position + 1] << 8 | data[position + 2] << 16 | data[position + 3] << 24;
            position += 4;
            return (uint)r;
        }

        private static string ReadName(byte[] data, ref int position)
        {
            byte length = ReadByte(data, ref position);
            if (data.Length - position < length) throw Invalid();
            string value = System.Text.Encoding.ASCII.GetString(data, position, length);
            position += length;
            return value;
        }

        /// <summary>
        /// This is an unsigned base-128 number, low groups first, where a set top bit means more
        /// bytes follow; bytes 0x96 0x01 give 0x16 | 1 &lt;&lt; 7 = 150, and a number still running
        /// past ten bytes is rejected.
        /// </summary>
        private static ulong ReadNumber(byte[] data, ref int position)
        {
            ulong result = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = ReadByte(data, ref position);
                result |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return result;
            }
            throw Invalid();
        }

        private static InvalidDataException Invalid() =>
            new("The predefined CMap data is truncated or has values out of range.");
    }

    private static class EmbeddedData
    {
        /// <summary>
        /// The runtime runs this initializer once, before Value is first read.
        /// </summary>
        public static readonly PredefinedCMaps Value = Parse(ReadEmbeddedBytes());
    }

    /// <summary>
    /// The resource is zlib-compressed and is inflated into a byte array before Parse sees it.
    /// </summary>
    internal static byte[] ReadEmbeddedBytes()
    {
        using Stream compressed = typeof(PredefinedCMaps).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The predefined CMap resource is missing.");
        using ZLibStream decompressed = new(compressed, CompressionMode.Decompress);
        using MemoryStream result = new();
        decompressed.CopyTo(result);
        return result.ToArray();
    }

    // ---- a base's codes taken apart into the form the CID entries need ----
    // UTF-16: one unit outside the surrogates, a surrogate pair beyond, split where the low surrogate wraps.
    private static void Utf16(CidEntry entry, List<CidEntry> target)
    {
        // Code points below the surrogates and above them up to U+FFFF are one UTF-16 unit equal
        // to themselves; code points that fall within the surrogates yield no entry.
        Split(entry, 0, 0xD7FF, int.MaxValue, static s => s, target);
        Split(entry, 0xE000, 0xFFFF, int.MaxValue, static s => s, target);
        // Pairs are packed as high unit << 16 | low unit; U+1F600 gives v = 0xF600, so 0xD83D and
        // 0xDE00 form 0xD83DDE00. The low unit restarts every 1024 code points, hence the block
        // size.
        Split(entry, 0x10000, 0x10FFFF, 1024, static s =>
        {
            int v = s - 0x10000;
            return (0xD800 + (v >> 10)) << 16 | (0xDC00 + (v & 0x3FF));
        }, target);
    }

    // UTF-8: one, two, three octets, four for the rest.
    private static void Utf8(CidEntry entry, List<CidEntry> target)
    {
        Split(entry, 0, 0x7F, int.MaxValue, static s => s, target);
        // The last byte of a multi-byte sequence repeats its values every 64 code points, so 0x40
        // blocks keep each piece contiguous; U+00E9 becomes 0xC3A9.
        Split(entry, 0x80, 0x7FF, 0x40, static s => (0xC0 | s >> 6) << 8 | (0x80 | s & 0x3F), target);
        Split(entry, 0x800, 0xD7FF, 0x40,
            static s => (0xE0 | s >> 12) << 16 | (0x80 | s >> 6 & 0x3F) << 8 | (0x80 | s & 0x3F), target);
        Split(entry, 0xE000, 0xFFFF, 0x40,
            static s => (0xE0 | s >> 12) << 16 | (0x80 | s >> 6 & 0x3F) << 8 | (0x80 | s & 0x3F), target);
        Split(entry, 0x10000, 0x10FFFF, 0x40, static s =>
            (0xF0 | s >> 18) << 24 | (0x80 | s >> 12 & 0x3F) << 16 | (0x80 | s >> 6 & 0x3F) << 8 | (0x80 | s & 0x3F),
            target);
    }

    // Cut an entry at the edges of a form's range and at the blocks within which its encoded codes run on without a gap.
    private static void Split(CidEntry entry, int low, int high, int block,
        Func<int, int> encode, List<CidEntry> target)
    {
        // The entry is clipped to the form's range first, and nothing is added when they do not
        // overlap.
        int start = (int)Math.Max(entry.Low, low), end = (int)Math.Min(entry.High, high);
        while (start <= end)
        {
            // For block 0x40 and start 0xB0, the cut is 0x80 + 0x3F = 0xBF, the last code before
            // the trailing byte wraps; an unbounded block takes the whole clipped range at once.
            int cut = block == int.MaxValue ? end : Math.Min(end, start - start % block + block - 1);
            // A constant range keeps its CID; a changing one's CID runs along with the code.
            int cid = entry.Constant ? entry.Cid : entry.Cid + (int)(start - entry.Low);
            // An entry covering 0xB0 to 0x150 with CID 10, in UTF-8 form, yields 0xC2B0 to 0xC2BF
            // with CID 10, then starts again at 0xC0 with CID 26.
            target.Add(new(encode(start), encode(cut), cid, entry.Constant));
            start = cut + 1;
        }
    }
}
