using System;
using System.IO;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>A file is larger than the platform agreed to buffer in memory.</summary>
/// <remarks>
/// <para>
/// Thrown before anything reads the bytes where the stream's length is
/// known, otherwise as soon as the bytes read pass the cap. Derived from
/// <see cref="IOException"/> as its own type, so a host can tell the user the
/// file is too big rather than that the operating system refused it.
/// </para>
/// </remarks>
public sealed class FileTooLargeException : IOException
{
    /// <summary>The cap that was exceeded, in bytes.</summary>
    public long MaxBytes { get; }

    /// <summary>The file that was too large, by its display name.</summary>
    public string FileName { get; }

    /// <summary>Creates an exception for a file exceeding <paramref name="maxBytes"/>.</summary>
    public FileTooLargeException(string fileName, long maxBytes)
        : base($"'{fileName}' is larger than the {maxBytes} byte limit.")
    {
        // Only this constructor sets FileName and MaxBytes. The other constructors leave MaxBytes
        // at zero and set no file name, so a handler should not rely on either.
        FileName = fileName;
        MaxBytes = maxBytes;
    }

    /// <inheritdoc />
    public FileTooLargeException()
        : base("The file is too large to open.")
    {
    }

    /// <inheritdoc />
    public FileTooLargeException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public FileTooLargeException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
