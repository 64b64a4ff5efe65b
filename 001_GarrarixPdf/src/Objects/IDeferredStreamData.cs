using System.Buffers;

namespace Garrarix.Pdf.Objects;

/// <summary>
/// The data of a stream that is not held in memory but produced when the file is written, in pieces: an
/// attachment compressed again from its source, or bytes still read from the open file.
/// </summary>
public interface IDeferredStreamData
{
    /// <summary>The length of the stored (encoded) data, known before any of it is written.</summary>
    long Length { get; }

    /// <summary>Whether the data is read from the file the document was opened from, so a copy that must
    /// outlive that file takes the bytes instead.</summary>
    bool ReadsOpenFile => false;

    /// <summary>Whether the data can be read at any offset, in place, without writing it out.</summary>
    bool CanReadAt => false;

    /// <summary>Checks, before anything is written, that the source can still give the data; throws when it
    /// cannot.</summary>
    void CheckSource();

    /// <summary>Writes the stored data to <paramref name="output"/>, yielding once a piece so the caller can
    /// pass each piece on; the data is complete only when the enumeration ends.</summary>
    IEnumerable<bool> WriteTo(IBufferWriter<byte> output);
}
