using System;

namespace Garrarix.Pdf.EInvoice;

/// <summary>One imported property's key date and what it is, as the definition's source cites it.</summary>
public sealed record EInvoiceKeyDate(string Name, DateOnly Date, string? Description = null);
