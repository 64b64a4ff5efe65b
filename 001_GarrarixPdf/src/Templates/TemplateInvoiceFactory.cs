using System.Globalization;
using Garrarix.Pdf.EInvoice;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Makes the electronic invoice an e-invoice template attaches, from the data the template is rendered with and the
/// culture of the render; null to take the invoice from the data's own <c>einvoice</c> object.
/// </summary>
public delegate Invoice? TemplateInvoiceFactory(object? data, CultureInfo? culture);
