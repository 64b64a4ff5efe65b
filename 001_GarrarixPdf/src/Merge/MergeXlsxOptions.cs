using System.Collections.Generic;

namespace Garrarix.Pdf.Merge
{
	/// <summary>Which sheet to read, its header row and whether dates are read as dates.</summary>
	public sealed record MergeXlsxOptions
	{
		/// <summary>Name of the sheet to read.</summary>
		public string Sheet { get; init; }
		/// <summary>The header row to match columns by.</summary>
		public IReadOnlyList<string> Header { get; init; }
		/// <summary>Whether a cell holding a date reads as one the spreadsheet would display rather than as the
		/// serial number the workbook stores.</summary>
		public bool ReadDates { get; init; } = true;
		/// <summary>The default options: no sheet, no header, dates read as dates.</summary>
		public static MergeXlsxOptions Default { get; } = new MergeXlsxOptions();
	}
}
