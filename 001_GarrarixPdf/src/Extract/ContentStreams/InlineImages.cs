using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Extract.ContentStreams;

/// <summary>
/// Localiza el final de los datos de una imagen incrustada con BI .. ID
/// .. EI, para poder continuar con el operador que viene después.
/// </summary>
internal static class InlineImages
{
	private static readonly Dictionary<string, PdfName> Keys = new(StringComparer.Ordinal)
	{
		["BPC"] = PdfName.BitsPerComponent,
		["CS"] = PdfName.Of("ColorSpace"),
		["D"] = PdfName.Of("Decode"),
		["DP"] = PdfName.DecodeParms,
		["F"] = PdfName.Filter,
		["H"] = PdfName.Of("Height"),
		["IM"] = PdfName.Of("ImageMask"),
		["I"] = PdfName.Of("Interpolate"),
		["W"] = PdfName.Of("Width"),
		["L"] = PdfName.Length
	};

	private static readonly Dictionary<string, PdfName> Filters = new(StringComparer.Ordinal)
	{
		["AHx"] = PdfName.ASCIIHexDecode,
		["A85"] = PdfName.ASCII85Decode,
		["LZW"] = PdfName.LZWDecode,
		["Fl"] = PdfName.FlateDecode,
		["RL"] = PdfName.RunLengthDecode,
		["CCF"] = PdfName.CCITTFaxDecode,
		["DCT"] = PdfName.DCTDecode
	};

	/// <summary>Clave o filtro con su nombre largo; si no es de los
	/// definidos se deja tal cual, que a veces también viene escrito
	/// así.</summary>
	public static PdfName ExpandKey(PdfName key) => Keys.GetValueOrDefault(key.ToString(), key);

	public static PdfObject ExpandValue(PdfName key, PdfObject value)
	{
		string name = key.ToString();
		// Only the filter entry holds abbreviated values; other keys pass through unchanged.
		if (name is not ("F" or "Filter"))
		{
			return value;
		}

		return value switch
		{
			PdfName filter => ExpandFilter(filter),
			PdfArray array => new PdfArray(array.Select(item => item is PdfName filter ? ExpandFilter(filter) : item)),
			_ => value
		};
	}

	/// <summary>
	/// Dónde terminan los datos y dónde puede seguir el contenido.
	/// Con filtro los datos miden lo que diga /Length; sin filtro, lo que
	/// resulta de anchura, altura, componentes y bits por componente. Si
	/// EI no aparece justo detrás de esa medida, se busca byte a byte.
	/// </summary>
	public static (int Start, int Length) FindEnd(ReadOnlySpan<byte> content, int start, PdfDictionary dictionary, ColorSpaceInfo colorSpace)
	{
		// -1 means no expected size is known, so only the byte scan runs.
		long expected = -1;
		int resume;
		if (dictionary.Get(PdfName.Filter) is null)
		{
			long width = (long)PdfValue.Number(dictionary.Get(PdfName.Of("Width")), 0);
			long height = (long)PdfValue.Number(dictionary.Get(PdfName.Of("Height")), 0);
			bool mask = dictionary.Get(PdfName.Of("ImageMask")) is PdfBoolean image && image.Value;
			long bits = mask ? 1 : (long)PdfValue.Number(dictionary.Get(PdfName.BitsPerComponent), 8);
			int components = mask ? 1 : Math.Max(1, colorSpace.Components);
			// Zero or negative sizes, and sides of 1_048_576 or more, give no expected size.
			if (width > 0 && height > 0 && bits > 0 && width < 1_048_576 && height < 1_048_576)
			{
				// Each row is padded to whole bytes: width 10, 1 component, 1 bit gives (10 + 7) /
				// 8 = 2 bytes per row, times height 5 = 10 bytes.
				expected = (width * components * bits + 7) / 8 * height;
			}
		}
		else if (PdfValue.IsNumber(dictionary.Get(PdfName.Length)))
		{
			expected = (long)PdfValue.Number(dictionary.Get(PdfName.Length), 0);
		}

		// The measured size is used only when EI follows it after optional whitespace.
		if (expected >= 0 && start + expected <= content.Length && EndsAt(content, (int)(start + expected), out resume))
		{
			return ((int)(start + expected), resume);
		}

		// The first value returned is where the data ends and the second is where reading resumes.
		for (int i = start; i + 1 < content.Length; i++)
		{
			if (content[i] == (byte)'E' && content[i + 1] == (byte)'I' && (i == start || PdfLexer.IsWhitespace(content[i - 1])) && (i + 2 == content.Length || PdfLexer.IsWhitespace(content[i + 2]) || PdfLexer.IsDelimiter(content[i + 2])))
			{
				// A single whitespace byte before EI is left out of the data.
				return (i > start && PdfLexer.IsWhitespace(content[i - 1]) ? i - 1 : i, i + 2);
			}
		}

		// Without EI, the rest of the content is taken as data and nothing follows.
		return (content.Length, content.Length);
	}

	private static bool EndsAt(ReadOnlySpan<byte> content, int position, out int resume)
	{
		int index = position;
		while (index < content.Length && PdfLexer.IsWhitespace(content[index]))
		{
			index++;
		}
		// This is only meaningful when the method returns true.
		resume = index + 2;
		return index + 1 < content.Length && content[index] == (byte)'E' && content[index + 1] == (byte)'I' && (index + 2 == content.Length || PdfLexer.IsWhitespace(content[index + 2]) || PdfLexer.IsDelimiter(content[index + 2]));
	}

	internal static PdfName ExpandFilter(PdfName name) => Filters.GetValueOrDefault(name.ToString(), name);
}
