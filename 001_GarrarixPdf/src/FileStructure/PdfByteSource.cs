namespace Garrarix.Pdf.FileStructure;

/// <summary>Random access to the bytes of a PDF.</summary>
internal abstract class PdfByteSource : IDisposable
{
    /// <summary>The number of bytes in the complete input.</summary>
    public abstract long Length { get; }

    /// <summary>Reads up to <paramref name="count"/> bytes at <paramref name="offset"/>.</summary>
    /// <remarks>Shorter at the end of the input, empty past it.</remarks>
    public abstract ReadOnlyMemory<byte> Read(long offset, int count);

    /// <summary>The number of bytes that have been read from the underlying input so far.</summary>
    public virtual long BytesRead => 0;

    /// <summary>Reads up to the length of <paramref name="destination"/> bytes at <paramref name="offset"/> into it.</summary>
    public virtual int ReadInto(long offset, Span<byte> destination)
    {
        // The result is the number copied, which is short near the end of input and 0 past it.
        var data = Read(offset, destination.Length).Span;
        data.CopyTo(destination);
        return data.Length;
    }

    /// <summary>Closes the backing resources.</summary>
    public void Dispose()
    {
        Dispose(disposing: true);
        // Subclasses release their resources only in Dispose(bool).
        GC.SuppressFinalize(this);
    }

    /// <summary>Closes the backing resources.</summary>
    protected virtual void Dispose(bool disposing)
    {
    }
}
