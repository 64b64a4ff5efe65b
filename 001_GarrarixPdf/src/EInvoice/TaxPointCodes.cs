using System.Globalization;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The codes of the tax point date (<see cref="TaxPointDateCode"/>) in UN/CEFACT CII (<c>ram:DueDateTypeCode</c> style codes <c>5</c>, <c>29</c> and
/// <c>72</c>) and in UBL, where the code is read as its number. Other numeric codes are carried through as their number.
/// </summary>
internal static class TaxPointCodes
{
	/// <summary>
	/// Values without a named code are written as their integer, so FromCii reads them back as the
	/// same value.
	/// </summary>
	public static string ToCii(TaxPointDateCode code) => code switch
	{
		TaxPointDateCode.InvoiceIssueDate => "5",
		TaxPointDateCode.DeliveryDate => "29",
		TaxPointDateCode.PaidToDate => "72",
		_ => ((int)code).ToString(CultureInfo.InvariantCulture),
	};

	/// <summary>
	/// Any integer text is cast to the enum, even one with no named member; null or non-integer
	/// text gives null.
	/// </summary>
	public static TaxPointDateCode? FromCii(string code) => code switch
	{
		"5" => TaxPointDateCode.InvoiceIssueDate,
		"29" => TaxPointDateCode.DeliveryDate,
		"72" => TaxPointDateCode.PaidToDate,
		_ => int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? (TaxPointDateCode)value : null,
	};

	/// <summary>
	/// UBL has no table here: the number itself becomes the enum value, and non-integer text gives
	/// null.
	/// </summary>
	public static TaxPointDateCode? FromUbl(string code) => int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? (TaxPointDateCode)value : null;
}
