namespace Garrarix.Pdf.Parsing;

/// <summary>
/// Thrown when PDF input is malformed beyond what the parser can repair.
/// Carries an offset so callers can report where parsing failed.
/// </summary>
public class PdfParseException : FormatException
{
    /// <summary>Initializes a new instance of the <see cref="PdfParseException"/> class.</summary>
    public PdfParseException() : this("The PDF data is malformed.") { }

    /// <summary>Initializes a new instance of the <see cref="PdfParseException"/> class.</summary>
    /// <param name="message">The error message.</param>
    public PdfParseException(string message)
        : this(message, PdfErrorCode.UnexpectedToken, -1, null) { }

    /// <summary>Initializes a new instance of the <see cref="PdfParseException"/> class.</summary>
    /// <param name="message">The error message.</param>
    /// <param name="innerException">The error that caused this error.</param>
    public PdfParseException(string message, Exception innerException)
        : base(message, innerException)
    {
        // With no offset to report, this keeps the same defaults as the message-only constructor.
        // The code is UnexpectedToken and the offset is -1, so Offset never reads as a real
        // position.
        Code = PdfErrorCode.UnexpectedToken;
        Offset = -1;
    }

    /// <summary>Initializes a new instance of the <see cref="PdfParseException"/> class with a machine-readable code.</summary>
    /// <param name="message">The error message.</param>
    /// <param name="code">The machine-readable error code.</param>
    /// <param name="offset">The byte offset at which parsing failed.</param>
    /// <param name="innerException">The error that caused this error.</param>
    public PdfParseException(string message, PdfErrorCode code, long offset = -1, Exception? innerException = null)
        : base(offset >= 0 ? $"{message} (at byte {offset})" : message, innerException)
    {
        // Code and Offset are stored as given, and only the message text depends on the offset. A
        // non-negative offset is appended, so "Bad xref" at 1024 reads "Bad xref (at byte 1024)".
        // An offset of -1 leaves the message unchanged.
        Code = code;
        Offset = offset;
    }

    /// <summary>Gets the machine-readable error code.</summary>
    public PdfErrorCode Code { get; }

    /// <summary>Gets the byte offset at which parsing failed, or -1 when unknown.</summary>
    public long Offset { get; }
}

/// <summary>Thrown when a resource-governor limit (size, count, depth) was exceeded.</summary>
public sealed class PdfLimitExceededException : PdfParseException
{
    /// <summary>Initializes a new instance of the <see cref="PdfLimitExceededException"/> class.</summary>
    public PdfLimitExceededException() : this("A parser limit was exceeded.") { }

    /// <summary>Initializes a new instance of the <see cref="PdfLimitExceededException"/> class.</summary>
    /// <param name="message">The error message.</param>
    public PdfLimitExceededException(string message)
        : this(message, string.Empty, 0, -1) { }

    /// <summary>Initializes a new instance of the <see cref="PdfLimitExceededException"/> class.</summary>
    /// <param name="message">The error message.</param>
    /// <param name="innerException">The error that caused this error.</param>
    public PdfLimitExceededException(string message, Exception innerException)
        : base(message, PdfErrorCode.LimitExceeded, -1, innerException) => Limit = string.Empty;

    /// <summary>Initializes a new instance of the <see cref="PdfLimitExceededException"/> class.</summary>
    /// <param name="message">The error message.</param>
    /// <param name="limit">Which limit was exceeded.</param>
    /// <param name="limitValue">The configured limit.</param>
    /// <param name="offset">The byte offset at which the limit was reached.</param>
    public PdfLimitExceededException(string message, string limit, long limitValue, long offset)
        : base(message, PdfErrorCode.LimitExceeded, offset)
    {
        // Limit names the limit and LimitValue holds its configured size. The message-only
        // constructor passes an empty name, zero and offset -1, so its message carries no byte
        // suffix. The inner-exception constructor also leaves Limit empty and LimitValue at zero.
        Limit = limit;
        LimitValue = limitValue;
    }

    /// <summary>Gets which limit was exceeded.</summary>
    public string Limit { get; }

    /// <summary>Gets the configured limit that was exceeded.</summary>
    public long LimitValue { get; }
}
