namespace Garrarix.Pdf.EInvoice;

/// <summary>The kinds of values a column of a Polish attachment table holds.</summary>
public enum PolandAttachmentColumnType
{
    /// <summary>Text.</summary>
    Text,

    /// <summary>A decimal number.</summary>
    Number,

    /// <summary>A whole number.</summary>
    WholeNumber,

    /// <summary>A date.</summary>
    Date,

    /// <summary>A date and time.</summary>
    DateTime,

    /// <summary>A time of day.</summary>
    Time,
}
