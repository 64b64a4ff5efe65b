namespace Garrarix.Pdf.Security;

/// <summary>Thrown when an encrypted file cannot be opened, or its encryption cannot be changed.</summary>
public sealed class PdfEncryptionException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="PdfEncryptionException"/> class.</summary>
    /// <param name="message">The error message.</param>
    /// <param name="error">Why the operation failed.</param>
    public PdfEncryptionException(string message, PdfEncryptionError error)
        : base(message) => Error = error;

    /// <summary>Gets why the operation failed.</summary>
    public PdfEncryptionError Error { get; }
}
