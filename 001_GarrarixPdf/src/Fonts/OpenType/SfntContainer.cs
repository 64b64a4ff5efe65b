using System.IO.Compression;

namespace Garrarix.Pdf.Fonts.OpenType;

/// <summary>One face of a font's tables, with the container format identified and unwrapped.</summary>
/// <remarks>
///   <para>
///     A font may arrive as a plain TrueType or OpenType sfnt, as a collection of them, or wrapped
///     as WOFF 1.0 (tables stored zlib'd) or WOFF 2.0. The tables have to be readable either way,
///     so this is where the wrappers are stripped.
///   </para>
///   <para>
///     A container can also be built from an already-assembled table directory, which is why the
///     constructor takes tables rather than bytes.
///   </para>
/// </remarks>
internal sealed class SfntContainer
{
    /// <summary>Table lengths beyond this are refused before anything is allocated.</summary>
    private const int MaxTableSize = 64 * 1024 * 1024;

    /// <summary>The sfnt version of a TrueType-outlined font.</summary>
    public const uint TrueTypeVersion = 0x00010000; // 1.0

    /// <summary><c>'OTTO'</c></summary>
    public const uint OttoVersion = 0x4F54544F;

    /// <summary><c>'true'</c></summary>
    public const uint TrueVersion = 0x74727565;

    /// <summary><c>'ttcf'</c></summary>
    public const uint CollectionTag = 0x74746366;

    /// <summary><c>'wOFF'</c></summary>
    public const uint WoffTag = 0x774F4646;

    /// <summary><c>'wOF2'</c></summary>
    public const uint Woff2Tag = 0x774F4632;

    private readonly Dictionary<uint, ReadOnlyMemory<byte>> _tables;

    private SfntContainer(uint sfntVersion, Dictionary<uint, ReadOnlyMemory<byte>> tables)
    {
        SfntVersion = sfntVersion;
        _tables = tables;
    }

    /// <summary>The font's sfnt version: 0x00010000 for TrueType outlines, 'OTTO' for CFF.</summary>
    public uint SfntVersion { get; }

    /// <summary>Builds a container around an already-assembled set of tables.</summary>
    internal static SfntContainer FromTables(uint sfntVersion, Dictionary<uint, ReadOnlyMemory<byte>> tables) =>
        new(sfntVersion, tables);

    /// <summary>The tags of the tables this face carries.</summary>
    public IEnumerable<uint> Tags => _tables.Keys;

    /// <summary>The named table's bytes, valid for the lifetime of the source data.</summary>
    public bool TryGetTable(uint tag, out ReadOnlyMemory<byte> table) => _tables.TryGetValue(tag, out table);

    /// <summary>How many faces a blob carries - a collection's face count, else 1.</summary>
    /// <remarks>Lets a caller enumerate a <c>.ttc</c> face-by-face rather than only its first.</remarks>
    public static int CountFaces(ReadOnlySpan<byte> data)
    {
        // The first four bytes identify the container.
        return BigEndian.U32(data, 0) switch
        {
            CollectionTag => CollectionFaceCount(data),
            Woff2Tag => Woff2Reader.CountFaces(data),
            _ => 1
        };
    }

    /// <summary>Reads a font, which may be a TrueType or OpenType sfnt, a collection of them, or WOFF/WOFF2.</summary>
    /// <param name="data">The font file's bytes.</param>
    /// <param name="faceIndex">The face of a collection; must be 0 for a single-face font.</param>
    public static SfntContainer Read(ReadOnlyMemory<byte> data, int faceIndex)
    {
        var span = data.Span;
        var tag = BigEndian.U32(span, 0);
        switch (tag)
        {
            case CollectionTag:
                var faces = CollectionFaceCount(span);
                // The unsigned comparison rejects a negative faceIndex as well as one that is too
                // large.
                if ((uint)faceIndex >= (uint)faces)
                    throw new ArgumentOutOfRangeException(nameof(faceIndex), faceIndex, $"The collection has {faces} faces.");

                // A collection holds one 32-bit offset per face from byte 12, each pointing to a
                // face header in the same blob. Table offsets are counted from the blob start, so
                // ReadSfnt receives the whole data.
                return ReadSfnt(data, BigEndian.Offset32(span, 12 + (4 * faceIndex)));

            case WoffTag:
                CheckSingleFace(faceIndex);
                return ReadWoff(span);

            case Woff2Tag:
                return Woff2Reader.Read(span, faceIndex);

            case TrueTypeVersion or OttoVersion or TrueVersion:
                CheckSingleFace(faceIndex);
                return ReadSfnt(data, 0);

            default:
                throw new InvalidDataException(
                    $"The data is not a TrueType, OpenType, collection, WOFF or WOFF2 font (signature 0x{tag:X8}).");
        }
    }

    private static void CheckSingleFace(int faceIndex)
    {
        if (faceIndex != 0)
            throw new ArgumentOutOfRangeException(nameof(faceIndex), faceIndex, "The font has a single face; use face index 0.");
    }

    private static int CollectionFaceCount(ReadOnlySpan<byte> data)
    {
        var count = BigEndian.U32(data, 8);
        // Zero faces is rejected. The 4096 cap bounds the check below, and 4 * 4096 fits int.
        if (count == 0 || count > 4096)
            throw new InvalidDataException($"The font collection declares {count} faces.");

        BigEndian.Check(data, 12, (int)(4 * count));
        return (int)count;
    }

    private static SfntContainer ReadSfnt(ReadOnlyMemory<byte> data, int offset)
    {
        var span = data.Span;
        var version = BigEndian.U32(span, offset);
        if (version is not (TrueTypeVersion or OttoVersion or TrueVersion))
            throw new InvalidDataException($"The face has an unknown sfnt version 0x{version:X8}.");

        var numTables = BigEndian.U16(span, offset + 4);
        // Directory entries are 16 bytes from offset + 12: tag, checksum, offset and length. The
        // checksum is not read.
        var tables = new Dictionary<uint, ReadOnlyMemory<byte>>(numTables);
        for (int i = 0; i < numTables; i++)
        {
            var at = offset + 12 + (16 * i);
            var tag = BigEndian.U32(span, at);
            var tableOffset = BigEndian.Offset32(span, at + 8);
            var tableLength = BigEndian.Offset32(span, at + 12);
            // Checked before slicing, so a bad entry surfaces as InvalidDataException.
            BigEndian.Check(span, tableOffset, tableLength);
            // A duplicate tag keeps the first entry instead of throwing. The table is a slice of
            // the source memory, not a copy.
            tables.TryAdd(tag, data.Slice(tableOffset, tableLength));
        }

        return new SfntContainer(version, tables);
    }

    /// <summary>Unpacks WOFF 1.0: each table is stored either raw or deflated, and is unpacked here.</summary>
    private static SfntContainer ReadWoff(ReadOnlySpan<byte> data)
    {
        // flavor is the wrapped font's sfnt version. numTables is at 12, and 20-byte entries start
        // at 44: tag, offset, compLength, origLength and checksum.
        var flavor = BigEndian.U32(data, 4);
        var numTables = BigEndian.U16(data, 12);
        var tables = new Dictionary<uint, ReadOnlyMemory<byte>>(numTables);

        long total = 0;
        for (int i = 0; i < numTables; i++)
        {
            var at = 44 + (20 * i);
            var tag = BigEndian.U32(data, at);
            var offset = BigEndian.Offset32(data, at + 4);
            var compLength = BigEndian.Offset32(data, at + 8);
            var origLength = BigEndian.Offset32(data, at + 12);
            var stored = BigEndian.Slice(data, offset, compLength);

            // Both the single table and the running total are limited to 64 MiB before any buffer
            // is allocated. total is a long, so the sum cannot overflow.
            if (origLength > MaxTableSize || (total += origLength) > MaxTableSize)
                throw new InvalidDataException($"A WOFF table declares {origLength} bytes, more than the font reader accepts.");

            byte[] raw;
            // Equal lengths mean the table is stored uncompressed. It is copied so that the result
            // does not depend on the input span.
            if (compLength == origLength)
            {
                raw = stored.ToArray();
            }
            else if (compLength > origLength)
            {
                throw new InvalidDataException("A WOFF table is larger compressed than uncompressed.");
            }
            else
            {
                raw = Inflate(stored, origLength);
            }

            tables.TryAdd(tag, raw);
        }

        return new SfntContainer(flavor, tables);
    }

    /// <summary>WOFF 1.0 stores tables as zlib (RFC 1950) streams.</summary>
    private static byte[] Inflate(ReadOnlySpan<byte> stored, int length)
    {
        var buffer = new byte[length];
        // A span cannot back a MemoryStream, so the stored bytes are copied to an array.
        using var input = new MemoryStream(stored.ToArray(), writable: false);
        using var ds = new ZLibStream(input, CompressionMode.Decompress);
        int read;
        int total = 0;
        try
        {
            // Read may return fewer bytes than asked, so the loop runs until the buffer is full or
            // the stream ends. Data past origLength is never read.
            while (total < length && (read = ds.Read(buffer, total, length - total)) > 0)
                total += read;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            throw new InvalidDataException("A WOFF table does not inflate: " + ex.Message, ex);
        }

        // A stream that ends early is rejected instead of leaving zero bytes at the end of the
        // table.
        if (total != length)
            throw new InvalidDataException($"A WOFF table inflated to {total} bytes instead of {length}.");

        return buffer;
    }

}
