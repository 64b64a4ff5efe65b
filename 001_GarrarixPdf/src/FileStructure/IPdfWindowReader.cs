using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.FileStructure;

/// <summary>
/// Reads a file in windows: a whole file in memory hands out slices of it, a file on disk reads
/// the bytes a parse needs and grows the window when an object runs past it.
/// </summary>
internal interface IPdfWindowReader
{
    /// <summary>The context parses of this file report to.</summary>
    ParseContext Context { get; }

    /// <summary>The length of the file in bytes.</summary>
    long Length { get; }

    /// <summary>Up to <paramref name="count"/> bytes at <paramref name="offset"/>; fewer at the end of the file.</summary>
    ReadOnlyMemory<byte> Read(long offset, int count);

    /// <summary>
    /// Runs <paramref name="parse"/> over a window that starts at or before file offset
    /// <paramref name="offset"/>, with the position of the offset inside the window. A window of
    /// <paramref name="initialBytes"/> is read first (0 for a default size), and grown while the
    /// parse asks for more.
    /// </summary>
    T ParseAt<T>(long offset, Func<ObjectParser, int, T> parse, int initialBytes);
}
