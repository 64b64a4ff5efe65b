using System.Buffers;

namespace Garrarix.Pdf.Objects;

/// <summary>
/// Stream data that is not held in memory: it is read from its source when it is written or
/// decoded.
/// </summary>
internal interface IDeferredStreamData
{
    /// <summary>The number of encoded bytes.</summary>
    long Length { get; }

    /// <summary>Whether the data can be read at any position with <see cref="ReadAt"/>.</summary>
    bool CanReadAt => false;

    /// <summary>Whether the data is read from a file that must stay open until it is written.</summary>
    bool ReadsOpenFile => false;

    /// <summary>Throws when the source no longer holds the data it held when this was made.</summary>
    void CheckSource();

    /// <summary>Writes the data, yielding after each piece so the caller can pace the work.</summary>
    IEnumerable<bool> WriteTo(IBufferWriter<byte> output);

    /// <summary>Reads data at <paramref name="position"/>; the count read, 0 at the end.</summary>
    int ReadAt(long position, Span<byte> destination) => throw new NotSupportedException("This data is read in one pass.");
}
