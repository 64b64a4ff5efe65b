using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace Garrarix.Pdf.Merge
{
	/// <summary>
	/// Spreadsheet workbooks store dates and times as serial numbers: a count of days from one of two epochs
	/// (with the phantom 29 February 1900 making Serial 1 the 1 January 1900) plus the day fraction.  The styles
	/// say which cells are dates, so the serials are read the way the spreadsheet would display them, from the
	/// custom formats and the fixed formats 14 to 22 and 45 to 47.
	/// </summary>
	internal sealed class XlsxDates
	{
		/// <summary>The most number formats, and the most cell formats, a styles part may declare; styles that
		/// declare more are damage, not a book to open.</summary>
		internal const int MaxCellFormats = 65536;
		/// <summary>
		/// Thirty December 1899 puts serial 61 on 1 March 1900. Serials 1 to 59 come before the
		/// phantom day and are shifted one more day below.
		/// </summary>
		private static readonly DateTime Epoch1900 = new DateTime(1899, 12, 30, 0, 0, 0, DateTimeKind.Unspecified);
		private static readonly DateTime Epoch1904 = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
		/// <summary>The first serial the spreadsheet cannot hold (the day after 31 December 9999).</summary>
		private const double PastLastSerial1900 = 2958466;
		/// <summary>No date formats at all: every value reads as it is stored.</summary>
		internal static XlsxDates None { get; } = new XlsxDates(System.Array.Empty<XlsxNumberKind>(), false);
		private readonly XlsxNumberKind[] _kinds;
		internal XlsxDates(XlsxNumberKind[] kinds, bool date1904)
		{
			_kinds = kinds;
			Date1904 = date1904;
		}
		internal bool Date1904 { get; }
		internal int Count
		{
			get { return _kinds.Length; }
		}
		internal XlsxNumberKind Kind(int style)
		{
			// A style index outside the table reads as a plain number rather than failing.
			if (style < 0 || style >= _kinds.Length)
				return XlsxNumberKind.Number;
			return _kinds[style];
		}
		/// <summary>
		/// The written form of one cell's value, or the value itself when there is nothing to convert it into --
		/// the cell has no style, its style is not a date or time, or the value is not a number.
		/// </summary>
		internal string Convert(string value, string style)
		{
			if (value == null || _kinds.Length == 0 || style == null)
				return value;
			int index;
			// NumberStyles.None takes only digits: a sign, spaces or a decimal point keep the
			// value as written.
			if (!int.TryParse(style, NumberStyles.None, CultureInfo.InvariantCulture, out index))
				return value;
			XlsxNumberKind kind = Kind(index);
			if (kind == XlsxNumberKind.Number)
				return value;
			double serial;
			if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out serial))
				return value;
			return ToText(serial, kind, Date1904) ?? value;
		}

		/// <summary>
		/// The written form of a serial number in each of the date kinds.  Null when the number is not a moment
		/// the spreadsheet can hold -- before its start, past its end, negative, or not a number at all -- and the
		/// caller keeps the number itself.
		///
		/// The serial's time is rounded to the nearest millisecond.
		/// </summary>
		internal static string ToText(double serial, XlsxNumberKind kind, bool date1904)
		{
			if (double.IsNaN(serial) || double.IsInfinity(serial) || serial < 0 || serial >= PastLastSerial1900)
				return null;
			// Rounding to whole milliseconds before splitting lets a fraction just short of a day
			// carry into the next day instead of showing 23:59:59.999. For example, 1.5 gives
			// 129600000 ms: day 1, 12:00:00.
			long milliseconds = (long)System.Math.Round(serial * 86400000.0, System.MidpointRounding.AwayFromZero);
			// Milliseconds are never negative here, so the division and remainder give a day count
			// and a time under 24 hours.
			long wholeDays = milliseconds / 86400000;
			System.TimeSpan time = System.TimeSpan.FromMilliseconds(milliseconds % 86400000);
			if (kind == XlsxNumberKind.Elapsed)
			{
				// An elapsed time counts hours past twenty-four, so it cannot take the date-and-time form:
				// [h]:mm:ss with the hours left to run, and a millisecond only where one was held.
				System.TimeSpan whole = System.TimeSpan.FromMilliseconds(milliseconds);
				// TotalHours is cut to whole hours and padded to two digits at least. Serial 1.5
				// reads 36:00:00.
				string text = string.Create(CultureInfo.InvariantCulture,
					$"{(long)whole.TotalHours:00}:{whole.Minutes:00}:{whole.Seconds:00}");
				return whole.Milliseconds == 0
					? text
					: string.Create(CultureInfo.InvariantCulture, $"{text}.{whole.Milliseconds:000}");
			}
			// Time and elapsed kinds return before the date checks, so only the serial range
			// limits them.
			if (kind == XlsxNumberKind.Time)
				return Time(time);
			DateTime epoch = date1904 ? Epoch1904 : Epoch1900;
			// This check comes before AddDays, which would throw past year 9999. The 1904 epoch
			// reaches that end about four years sooner than PastLastSerial1900 allows.
			if (wholeDays > (DateTime.MaxValue.Date - epoch).Days)
				return null;
			DateTime date;
			if (date1904)
				date = Epoch1904.AddDays(wholeDays);
			else if (wholeDays >= 61)
				date = Epoch1900.AddDays(wholeDays);
			else if (wholeDays >= 1 && wholeDays < 60)
				date = Epoch1900.AddDays(wholeDays + 1);
			else
			{
				// Serial 0 and serial 60, the phantom 29 February 1900, are days that never were.
				return null;
			}
			if (date.Year > 9999)
				return null;
			string day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			return kind == XlsxNumberKind.Date ? day : day + "T" + Time(time);
		}

		/// <summary>
		/// A time of day, with its fractional second only where it has one.
		/// </summary>
		private static string Time(System.TimeSpan time)
		{
			return time.Milliseconds == 0
				? time.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
				: time.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
		}
		/// <summary>The formats every spreadsheet reserves, so a styles part need not define them.</summary>
		internal static XlsxNumberKind BuiltIn(int id)
		{
			switch (id)
			{
				case 14: case 15: case 16: case 17: return XlsxNumberKind.Date;
				case 22: return XlsxNumberKind.DateTime;
				case 18: case 19: case 20: case 21: case 45: case 47: return XlsxNumberKind.Time;
				case 46: return XlsxNumberKind.Elapsed;
				default: return XlsxNumberKind.Number;
			}
		}
		/// <summary>
		/// Whether a format code reads as a date or a time.  Quoted text, escaped characters and the fill and
		/// padding marks are skipped; a bracketed span made only of h, m and s marks an elapsed time, any other
		/// bracketed span is skipped.
		///
		/// An m with no hour or second beside it is read as a month.
		/// </summary>
		internal static XlsxNumberKind Classify(string code)
		{
			bool date = false, time = false, elapsed = false, minute = false;
			for (int i = 0; i < code.Length; i++)
			{
				char c = code[i];
				switch (c)
				{
					case '"':
					{
						int end = code.IndexOf('"', i + 1);
						i = end < 0 ? code.Length : end;
						continue;
					}
					// The next character is skipped with the mark, so a fill, pad or escaped d, y,
					// h, m or s never counts.
					case '*': case '_': case '\\':
						i++;
						continue;
					case '[':
					{
						int end = code.IndexOf(']', i + 1);
						System.ReadOnlySpan<char> inner = end < 0
							? code.AsSpan(i + 1) : code.AsSpan(i + 1, end - i - 1);
						// An empty [] is not elapsed. Spans such as colour or locale codes fail
						// IsElapsed and are only skipped.
						if (inner.Length > 0 && IsElapsed(inner))
							elapsed = true;
						i = end < 0 ? code.Length : end;
						continue;
					}
					case ';':
						// Only the code's first section is read.
						i = code.Length;
						continue;
					default:
						switch (System.Char.ToLowerInvariant(c))
						{
							case 'd': case 'y':
								date = true;
								continue;
							case 'h': case 's':
								time = true;
								continue;
							case 'm':
								minute = true;
								continue;
							case 'a':
								if (code.AsSpan(i).StartsWith("AM/PM", System.StringComparison.OrdinalIgnoreCase)
									|| code.AsSpan(i).StartsWith("A/P", System.StringComparison.OrdinalIgnoreCase))
								{
									time = true;
									// This steps over the M and P of AM/PM and A/P, so they are
									// not read as minute or month marks.
									i += code.AsSpan(i).StartsWith("A/P", System.StringComparison.OrdinalIgnoreCase) ? 2 : 4;
								}
								continue;
						}
						continue;
				}
			}
			if (elapsed)
				return XlsxNumberKind.Elapsed;
			// "mm" alone reads as a month. In "h:mm" or "mm:ss" it is a minute.
			date |= minute && !time;
			return date ? (time ? XlsxNumberKind.DateTime : XlsxNumberKind.Date)
				: time ? XlsxNumberKind.Time : XlsxNumberKind.Number;
		}
		/// <summary>
		/// Whether a bracketed span is an elapsed-time code: one made only of h, m and s.
		/// </summary>
		private static bool IsElapsed(System.ReadOnlySpan<char> inner)
		{
			foreach (char c in inner)
			{
				if (c != 'h' && c != 'H' && c != 'm' && c != 'M' && c != 's' && c != 'S')
					return false;
			}
			return true;
		}

		/// <summary>
		/// The styles part: what each numFmt is -- custom codes through <see cref="Classify"/>, reserved
		/// identifiers through <see cref="BuiltIn"/> -- and, resolved, what each cell format, which <c>xf</c> a
		/// cell names, spells as.
		/// </summary>
		internal static XlsxNumberKind[] ReadStyles(ZipArchiveEntry entry, XmlReaderSettings settings, string mainNs)
		{
			Dictionary<int, XlsxNumberKind> formats = new Dictionary<int, XlsxNumberKind>();
			List<XlsxNumberKind> cellFormats = new List<XlsxNumberKind>();
			using (XmlReader reader = XmlReader.Create(entry.Open(), settings))
			{
				bool inXfs = false;
				int xfsDepth = -1;
				while (reader.Read())
				{
					// End elements are filtered by namespace too, so only the main namespace's
					// cellXfs closes the span.
					if (reader.NamespaceURI != mainNs)
						continue;
					if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "cellXfs")
					{
						inXfs = false;
						continue;
					}
					if (reader.NodeType != XmlNodeType.Element)
						continue;
					switch (reader.LocalName)
					{
						case "numFmt":
							// Only a numFmt outside cellXfs defines a format.
							if (inXfs)
								continue;
							// Duplicate numFmtIds overwrite one entry below, with the last one
							// winning, so only distinct ids count toward the cap.
							if (formats.Count >= MaxCellFormats)
								throw new InvalidDataException(
									$"The styles part has more than {MaxCellFormats} number formats.");
							break;
						case "cellXfs":
							// An empty cellXfs has no end element, so it never opens the span.
							inXfs = !reader.IsEmptyElement;
							xfsDepth = reader.Depth;
							continue;
						case "xf":
							// Only the direct children of cellXfs are the cell formats a cell's style names.
							if (!inXfs || reader.Depth != xfsDepth + 1)
								continue;
							if (cellFormats.Count >= MaxCellFormats)
								throw new InvalidDataException(
									$"The styles part has more than {MaxCellFormats} cell formats.");
							// Each xf resolves against the numFmts read so far. A missing or
							// unreadable numFmtId reads as format 0.
							int? xfId = Id(reader.GetAttribute("numFmtId"));
							int id = xfId.GetValueOrDefault();
							// The position in this list is the style index a cell names.
							cellFormats.Add(formats.TryGetValue(id, out XlsxNumberKind kind)
								? kind : BuiltIn(id));
							continue;
						default:
							continue;
					}
					int? fmtId = Id(reader.GetAttribute("numFmtId"));
					if (fmtId == null)
						continue;
					int code = fmtId.Value;
					formats[code] = Classify(reader.GetAttribute("formatCode") ?? string.Empty);
				}
				return cellFormats.ToArray();
			}
		}

		private static int? Id(string text)
		{
			int value;
			return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : (int?)null;
		}
		internal static bool IsOn(string value)
		{
			// The match is exact: "TRUE", "yes" and null all read as off.
			return value == "1" || value == "true" || value == "on";
		}
	}
}
