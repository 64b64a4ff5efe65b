namespace Garrarix.Pdf.EInvoice;

/// <summary>The line subtypes of the Factur-X EXTENDED profile (the CII line status reason code).</summary>
public enum InvoiceLineSubtype
{
    /// <summary>DETAIL: a line that counts in the totals.</summary>
    Detail,

    /// <summary>GROUP: a line that groups the lines below it.</summary>
    Group,

    /// <summary>INFORMATION: a line that carries information only.</summary>
    Information,
}
