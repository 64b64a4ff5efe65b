namespace Garrarix.Pdf.Parsing;

/// <summary>The machine-readable kinds of problem found in PDF input.</summary>
public enum PdfErrorCode
{
    /// <summary>A token that does not belong where it stands.</summary>
    UnexpectedToken,
    /// <summary>The data ends where more was expected.</summary>
    UnexpectedEndOfInput,
    /// <summary>A string runs to the end of the data.</summary>
    UnterminatedString,
    /// <summary>A malformed name.</summary>
    InvalidName,
    /// <summary>A malformed dictionary.</summary>
    InvalidDictionary,
    /// <summary>No <c>n g obj</c> where an object should start.</summary>
    InvalidObjectHeader,
    /// <summary>An object without <c>endobj</c>.</summary>
    MissingEndObj,
    /// <summary>A stream without <c>endstream</c>.</summary>
    MissingEndStream,
    /// <summary>A stream whose /Length does not match its data.</summary>
    StreamLengthMismatch,
    /// <summary>No <c>%PDF-</c> header.</summary>
    MissingHeader,
    /// <summary>No <c>startxref</c>.</summary>
    MissingStartXref,
    /// <summary>A broken cross-reference section.</summary>
    InvalidXref,
    /// <summary>A broken trailer.</summary>
    InvalidTrailer,
    /// <summary>A broken object stream.</summary>
    InvalidObjectStream,
    /// <summary>Data that a filter cannot decode.</summary>
    InvalidFilterData,
    /// <summary>A filter no decoder is registered for.</summary>
    UnsupportedFilter,
    /// <summary>A resource limit was exceeded.</summary>
    LimitExceeded,
}
