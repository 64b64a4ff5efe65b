namespace Garrarix.Pdf.Files;

using System;

/// <summary>
/// A resource named by the document could not be read.
/// </summary>
/// <remarks>
/// It derives from <see cref="System.IO.IOException"/>: every handler that catches "the
/// stream could not be read" keeps catching this, and a caller that wants to tell a
/// referenced resource apart from the document's own bytes catches this type directly.
/// </remarks>
public sealed class PdfFileAccessException : System.IO.IOException
{
    /// <summary>
    /// Describes a read that failed. A <see langword="null"/> reference is kept as empty.
    /// </summary>
    public PdfFileAccessException(
        string reference,
        string message,
        Exception? innerException = null) : base(message, innerException)
    {
        // Reference is never null, so handlers can use it without a check.
        Reference = reference ?? string.Empty;
    }

    /// <summary>
    /// The reference as the content asked for it.
    /// </summary>
    public string Reference { get; }
}
