namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The codes of the line subtype (<c>InvoiceLineSubtype</c>) in UN/CEFACT CII: <c>DETAIL</c>, <c>GROUP</c> and <c>INFORMATION</c>. Reading is
/// case-insensitive and ignores surrounding white space; an unknown code gives no subtype.
/// </summary>
internal static class LineSubtypes
{
	/// <summary>
	/// Every value other than Group and Information is written as DETAIL, including Detail itself
	/// and any undefined enum value.
	/// </summary>
	public static string ToCii(InvoiceLineSubtype subtype) => subtype switch
	{
		InvoiceLineSubtype.Group => "GROUP",
		InvoiceLineSubtype.Information => "INFORMATION",
		_ => "DETAIL",
	};

	/// <summary>
	/// A null code gives null, the same as an unknown one.
	/// </summary>
	public static InvoiceLineSubtype? FromCii(string code) => code?.Trim().ToUpperInvariant() switch
	{
		"DETAIL" => InvoiceLineSubtype.Detail,
		"GROUP" => InvoiceLineSubtype.Group,
		"INFORMATION" => InvoiceLineSubtype.Information,
		_ => null,
	};
}
