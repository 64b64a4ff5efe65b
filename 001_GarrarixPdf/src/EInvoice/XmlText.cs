using System.Globalization;
using System.Xml;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The common text utilities for serializing the electronic invoices: the settings of the XML writer are in one place (UTF-8 without a BOM, indent), and the
/// formatting of numbers and dates is culture-invariant.
/// </summary>
internal static class XmlText
{
	/// <summary>
	/// No BOM, "\n" line ends on every platform, and the caller's stream stays open when the writer
	/// is disposed.
	/// </summary>
	public static XmlWriterSettings Settings { get; } = new()
	{
		Encoding = new System.Text.UTF8Encoding(false),
		Indent = true,
		IndentChars = "  ",
		NewLineChars = "\n",
		CloseOutput = false,
	};

	/// <summary>An amount with two decimals.</summary>
	public static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

	/// <summary>An amount at the given number of decimals, rounded away from zero.</summary>
	public static string Amount(decimal value, int decimals) => decimals == 2
		? Amount(value)
		: Math.Round(value, decimals, MidpointRounding.AwayFromZero).ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

	/// <summary>
	/// A decimal without rounding (quantities, percentages), without redundant zeros (<c>1.500000</c> → <c>1.5</c>).
	/// </summary>
	public static string Number(decimal value)
	{
		// Decimal text keeps its scale, so 1.500000m gives "1.500000" before trimming.
		var text = value.ToString(CultureInfo.InvariantCulture);
		// Zeros are trimmed only after a dot, so 100 stays "100" while 2.50 gives "2.5" and 3.000
		// gives "3".
		if (text.Contains('.', StringComparison.Ordinal)) text = text.TrimEnd('0').TrimEnd('.');
		// Only a zero can trim to an empty string or a lone "-"; both are written as "0".
		return text is "" or "-" ? "0" : text;
	}

	/// <summary>A date in CII: format 102, <c>yyyyMMdd</c>.</summary>
	public static string CompactDate(DateOnly date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

	/// <summary>
	/// The invariant culture keeps the Gregorian calendar and ASCII digits whatever the thread
	/// culture is.
	/// </summary>
	public static string IsoDate(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
