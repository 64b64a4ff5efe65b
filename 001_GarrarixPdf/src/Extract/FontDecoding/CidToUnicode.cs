/*
 * Holds per-collection code-to-text tables read from one binary blob: an eight-byte magic, a
 * one-byte collection count, then for each collection a length-prefixed ASCII name, a four-byte
 * little-endian table length and the table bytes, which CodeTextTable.Parse reads. The embedded
 * copy is zlib-decompressed from a manifest resource and parsed once, when EmbeddedData is first
 * touched. If the AppContext switch is set to false, Current returns LegacyCodeTables' collections
 * instead. Callers look tables up by collection name through For and GetText.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text;

namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>
/// Unicode values for character collections, stored as code-to-text tables keyed by
/// collection name and embedded compressed.
/// </summary>
internal sealed class CidToUnicode
{
    internal const string SwitchName = "Garrarix.Pdf.CidToUnicode";
    internal const string ResourceName = "Garrarix.Pdf.Extract.CidUnicode.bin";
    private readonly Dictionary<string, CodeTextTable> _collections = new(StringComparer.Ordinal);

    private CidToUnicode()
    {
    }

    internal static ReadOnlySpan<byte> Magic => "AZCIDU01"u8;

    /// <summary>
    /// An unset switch counts as enabled, so only an explicit false selects the legacy tables.
    /// </summary>
    [FeatureSwitchDefinition(SwitchName)]
    internal static bool IsSupported
        => !AppContext.TryGetSwitch(SwitchName, out bool enabled) || enabled;

    public static CidToUnicode Current
        => IsSupported ? EmbeddedData.Value : LegacyCodeTables.Loaded?.Collections!;

    public IEnumerable<string> Orderings => _collections.Keys;

    public static CidToUnicode Parse(ReadOnlySpan<byte> data) => Parse(data, out _);

    public static CidToUnicode Parse(ReadOnlySpan<byte> data, out int length)
    {
        if (!data.StartsWith(Magic) || data.Length <= Magic.Length)
        {
            throw new InvalidDataException("The bytes are not CID-to-Unicode data of this version.");
        }
        CidToUnicode result = new CidToUnicode();
        byte count = data[Magic.Length];
        ReadOnlySpan<byte> remaining = data[(Magic.Length + 1)..];
        for (int collection = 0; collection < count; collection++)
        {
            // The name-length byte, the name and the four length bytes must all be present before
            // any is read; for example, a name length of 5 needs at least 10 bytes left.
            if (remaining.IsEmpty || remaining.Length < 1 + remaining[0] + 4)
            {
                throw Truncated();
            }
            byte nameLength = remaining[0];
            string ordering = Encoding.ASCII.GetString(remaining.Slice(1, nameLength));
            remaining = remaining[(1 + nameLength)..];
            // Little-endian: the bytes 01 02 00 00 give 513. A value above the remaining byte
            // count, including one with its top bit set, is rejected as truncated by the next
            // check.
            uint tableLength = (uint)(remaining[0] | remaining[1] << 8 | remaining[2] << 16
                | remaining[3] << 24);
            remaining = remaining[4..];
            if (tableLength > remaining.Length)
            {
                throw Truncated();
            }
            // A repeated collection name replaces the table read earlier under that name.
            result._collections[ordering] = CodeTextTable.Parse(
                remaining[..(int)tableLength], "CID-to-Unicode data");
            remaining = remaining[(int)tableLength..];
        }
        // Reports the bytes consumed, so any data after the last table is left to the caller.
        length = data.Length - remaining.Length;
        return result;
    }

    public CodeTextTable? For(string? ordering)
        => ordering is not null && _collections.TryGetValue(ordering, out CodeTextTable? table) ? table : null;

    public string? GetText(string? ordering, int cid)
    {
        // A negative CID gives null here and is never cast to a large unsigned code.
        return cid < 0 ? null : For(ordering)?.GetText((uint)cid);
    }

    internal static byte[] ReadEmbeddedBytes()
    {
        using Stream stream = typeof(CidToUnicode).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The CID-to-Unicode resource is missing.");
        using ZLibStream deflate = new ZLibStream(stream, CompressionMode.Decompress);
        using MemoryStream buffer = new MemoryStream();
        deflate.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static InvalidDataException Truncated() => new("The CID-to-Unicode data is truncated.");

    private static class EmbeddedData
    {
        /// <summary>
        /// A nested class defers reading and parsing the resource until Current first needs it.
        /// </summary>
        public static readonly CidToUnicode Value = Parse(ReadEmbeddedBytes());
    }
}
