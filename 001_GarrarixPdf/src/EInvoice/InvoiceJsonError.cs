using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A single field-level problem found while parsing or validating an invoice JSON
/// document, addressed by its path from the document root.
/// </summary>
/// <param name="Path">
/// A dotted / bracketed path such as <c>seller.vatIdentifier</c> or
/// <c>lines[3].vatCategoryCode</c>; empty when the problem is the document as a whole.
/// </param>
/// <param name="Message">What is wrong with that location.</param>
public sealed record InvoiceJsonError(string Path, string Message)
{
    public override string ToString() => $"{Path}: {Message}";
}

/// <summary>
/// Raised when an invoice JSON document cannot be read as an EN 16931 invoice -
/// malformed JSON, an unrecognised value, or a field the syntax requires that is missing.
/// </summary>
/// <remarks>
/// Its <see cref="Exception.Message"/> names the first few errors - that is the whole
/// diagnostic when an exception reaches a terminal or a log file - while
/// <see cref="Errors"/> keeps every one of them, field by field.
/// </remarks>
public sealed class InvoiceJsonException : FormatException
{
    /// <summary>The problems found, one per affected location; empty for the other constructors.</summary>
    public IReadOnlyList<InvoiceJsonError> Errors { get; }

    public InvoiceJsonException()
        : this(Array.Empty<InvoiceJsonError>())
    {
    }

    public InvoiceJsonException(string message)
        : base(message)
    {
        Errors = Array.Empty<InvoiceJsonError>();
    }

    public InvoiceJsonException(string message, Exception innerException)
        : base(message, innerException)
    {
        Errors = Array.Empty<InvoiceJsonError>();
    }

    /// <summary>
    /// Describe runs before this body, so a null list throws ArgumentNullException here.
    /// </summary>
    public InvoiceJsonException(IReadOnlyList<InvoiceJsonError> errors)
        : base(Describe(errors, 10))
    {
        // Copies the list, so later changes to the caller's list leave Errors as it was.
        Errors = [.. errors];
    }

    /// <summary>
    /// Names up to <paramref name="max"/> errors in a message, plainly, and how many more
    /// were found beyond that.
    /// </summary>
    internal static string Describe(IReadOnlyList<InvoiceJsonError> errors, int max = 10)
    {
        ArgumentNullException.ThrowIfNull(errors);

        // An empty list still yields a readable message, which the parameterless constructor
        // relies on.
        if (errors.Count is 0)
        {
            return "The invoice JSON does not convert to an EN 16931 invoice.";
        }

        // Each error appears through its ToString form, "Path: Message".
        var listed = string.Join("; ", errors.Take(max));
        // With 13 errors and max 10, the message lists the first ten and ends "; and 3 more."
        return errors.Count <= max ? listed : $"{listed}; and {errors.Count - max} more.";
    }
}
