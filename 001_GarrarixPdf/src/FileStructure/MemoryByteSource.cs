/*
 * Serves a PDF's bytes from a buffer held in memory, returning slices of that buffer rather than
 * copies, and empty for offsets at or past its end.
 */
namespace Garrarix.Pdf.FileStructure;

/// <summary>A PDF held in memory.</summary>
internal sealed class MemoryByteSource : PdfByteSource
{
    public MemoryByteSource(ReadOnlyMemory<byte> data) => Data = data;

    public ReadOnlyMemory<byte> Data { get; }

    public override long Length => Data.Length;

    public override ReadOnlyMemory<byte> Read(long offset, int count)
    {
        if (offset >= Data.Length)
        {
            return ReadOnlyMemory<byte>.Empty;
        }

        return Data.Slice((int)offset, (int)Math.Min(count, Data.Length - offset));
    }
}
