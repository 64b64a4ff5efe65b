namespace Garrarix.Pdf.Files;

using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The contents of a resource, with the reference it was read under and its media type.
/// </summary>
public sealed class PdfFileData
{
    /// <summary>
    /// Describes a resource that was read.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="reference"/> is <see langword="null"/>.
    /// </exception>
    public PdfFileData(string reference, ReadOnlyMemory<byte> data, string? mediaType = null)
    {
        ArgumentNullException.ThrowIfNull(reference);

        Reference = reference;
        // The memory is kept as given, not copied. Later changes to its backing array show through
        // Data and through streams from OpenRead.
        Data = data;
        MediaType = mediaType;
    }

    /// <summary>
    /// The reference the resource was read under.
    /// </summary>
    public string Reference { get; }

    /// <summary>
    /// The resource's bytes.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>
    /// The media type, when it is known.
    /// </summary>
    public string? MediaType { get; }

    /// <summary>
    /// Opens a read-only stream over the data, without copying it when it is backed by
    /// an array.
    /// </summary>
    public Stream OpenRead() =>
        MemoryMarshal.TryGetArray(Data, out var segment)
            ? new MemoryStream(segment.Array!, segment.Offset, segment.Count, writable: false)
            : new MemoryStream(Data.ToArray(), writable: false);
}
