/*
 * Decodes color bitmap glyphs from a font's sbix table or its CBLC/CBDT table pair into
 * BitmapGlyph records that carry encoded image bytes, placement and size. The BitmapGlyphs
 * constructor picks one strike per table from a preferred pixels-per-em, and Get then tries the
 * sbix strike first and falls back to CBDT only when sbix yields no glyph. Image data is returned
 * as slices of the table memory passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Color
{
	/// <summary>
	/// Left and Bottom place the bitmap's bottom-left corner in pixels; sbix graphics keep Width
	/// and Height at zero, so their size has to come from the encoded image itself.
	/// </summary>
	internal sealed record BitmapGlyph(BitmapEncoding Encoding, ReadOnlyMemory<byte> Data,
		double Left, double Bottom, int Width, int Height, int PixelsPerEm)
	{
		/// <summary>
		/// BitDepth and BitAligned are set only for uncompressed CBDT rows; BitAligned is true for
		/// formats 2, 5 and 7 and false for 1 and 6.
		/// </summary>
		public int BitDepth { get; init; }
		public bool BitAligned { get; init; }
		public IReadOnlyList<BitmapComponent> Components { get; init; } = Array.Empty<BitmapComponent>();
		/// <summary>
		/// Mask and BlendMode are filled only from an sbix "mask" record.
		/// </summary>
		public BitmapGlyph Mask { get; init; }
		public int BlendMode { get; init; }
	}

	// One CBDT/sbix bitmap store with the strike selection done once: sbix and CBLC/CBDT each keep
	// the strike whose size best fits a preference (the smallest at or above it, else the largest
	// below it) and an empty store short-circuits every glyph. Get() addresses the tables straight
	// out of the font bytes.
	internal sealed class BitmapGlyphs
	{
		readonly ReadOnlyMemory<byte> _sbix;
		/// <summary>
		/// _sbixStrike is the absolute offset of the chosen strike inside the sbix bytes, or -1
		/// when no strike qualified.
		/// </summary>
		readonly int _sbixStrike = -1, _sbixPpem;
		readonly int _glyphCount;
		readonly ReadOnlyMemory<byte> _cblc, _cbdt;
		/// <summary>
		/// Offset of the chosen 48-byte CBLC size record, or -1 when none qualified.
		/// </summary>
		readonly int _cblcSize = -1;

		public BitmapGlyphs(ReadOnlyMemory<byte>? sbix, ReadOnlyMemory<byte>? cblc, ReadOnlyMemory<byte>? cbdt,
			int glyphCount, int preferredPpem)
		{
			_glyphCount = glyphCount;

			if (sbix is { Length: >= 8 } s)
			{
				_sbix = s;

				var t = s.Span;
				int n = BigEndian.Offset32(t, 4);
				BigEndian.CheckArray(t, 8, n, 4);
				int strike = -1, ppem = 0;
				for (int i = 0; i < n; i++)
				{
					int o = BigEndian.Offset32(t, 8 + 4 * i);
					// Each strike starts with a 2-byte ppem and a 2-byte resolution, followed by
					// glyphCount+1 offsets, so this one check covers every offset pair GetSbix
					// reads for a glyph below glyphCount.
					BigEndian.Check(t, o, 4 + 4 * (glyphCount + 1));
					ushort p = BigEndian.U16(t, o);
					// Strikes with ppem 0 are skipped, because 0 also serves as the "nothing
					// chosen yet" value that Better tests.
					if (p > 0 && Better(p, ppem, preferredPpem))
					{
						strike = o;
						ppem = p;
					}
				}
				_sbixStrike = strike;
				_sbixPpem = ppem;
			}

			if (cblc is { Length: >= 8 } c && cbdt is { } d)
			{
				_cblc = c;
				_cbdt = d;

				var t = c.Span;
				int n = BigEndian.Offset32(t, 4);
				BigEndian.CheckArray(t, 8, n, 48);
				int size = -1, ppem = 0;
				for (int i = 0; i < n; i++)
				{
					int r = 8 + 48 * i;
					// The ppem comes from byte 45 of each record; GetCbdt later reads the glyph
					// range at bytes 40 and 42 and the bit depth at byte 46 of the same record.
					int p = t[r + 45];
					if (p > 0 && Better(p, ppem, preferredPpem))
					{
						size = r;
						ppem = p;
					}
				}
				_cblcSize = size;
			}
		}

		public bool IsEmpty => _sbixStrike < 0 && _cblcSize < 0;

		/// <summary>
		/// Example with preferred 64 and strikes 32, 128, 96: 32 wins by default, 128 replaces it
		/// because it reaches the preference, and 96 replaces 128 because it is the smaller size at
		/// or above 64. With strikes 20 and 40 only, 40 wins as the largest below. A preference of
		/// 0 or less picks the largest strike.
		/// </summary>
		static bool Better(int ppem, int best, int preferred) => best == 0 ? true
			: preferred <= 0 ? ppem > best
			: ppem >= preferred && (best < preferred || ppem < best) || best < preferred && ppem > best;

		public BitmapGlyph Get(int glyph)
		{
			// The unsigned cast also rejects negative glyph ids.
			if ((uint)glyph >= (uint)_glyphCount)
				return null;

			BitmapGlyph g = null;
			if (_sbixStrike >= 0)
				g = GetSbix(glyph, 0);
			if (g == null && _cblcSize >= 0)
				g = GetCbdt(glyph);

			return g;
		}

		// sbixGlyph, with dupe turned into the direct decode of the named glyph (one level deep) and
		// a mask recorded alongside its graphic.
		BitmapGlyph GetSbix(int glyph, int depth)
		{
			var t = _sbix.Span;
			int o = BigEndian.Offset32(t, _sbixStrike + 4 + 4 * glyph);
			int p = BigEndian.Offset32(t, _sbixStrike + 4 + 4 * (glyph + 1));
			// Both offsets are relative to the strike, and a glyph record needs at least the
			// 8-byte header (x, y, graphic type), so a shorter record means the glyph has no
			// bitmap.
			if (p - o < 8)
				return null;
			int b = _sbixStrike + o;
			BigEndian.Check(t, b, p - o);
			int x = BigEndian.I16(t, b);
			int y = BigEndian.I16(t, b + 2);
			var type = BigEndian.Tag(t, b + 4);

			if (type == "dupe")
			{
				// Depth limits dupe resolution to one hop, so a dupe that names another dupe
				// returns null and a cycle cannot recurse. The 10-byte minimum covers the target
				// glyph id at byte 8.
				if (depth > 0 || p - o < 10)
					return null;

				return GetSbix(BigEndian.U16(t, b + 8), 1);
			}

			if (type == "mask")
			{
				if (p - o < 16)
					return null;

				// A mask record stores the mask's offset at byte 8, then its own graphic type at
				// byte 12 and the data from byte 16.
				var g = SbixGraphic(BigEndian.Tag(t, b + 12), _sbix.Slice(b + 16, p - o - 16), x, y);

				int m = BigEndian.Offset32(t, b + 8);
				BigEndian.Check(t, m, 16);
				int length = BigEndian.Offset32(t, m);
				// If the graphic is unreadable or the mask's stored length is too short to hold
				// its 16-byte header, the plain graphic comes back without a mask.
				if (g == null || length < 16)
					return g;
				BigEndian.Check(t, m, length);

				var mask = SbixGraphic(BigEndian.Tag(t, m + 12), _sbix.Slice(m + 16, length - 16),
					BigEndian.I16(t, m + 8), BigEndian.I16(t, m + 10));
				return mask == null ? g : g with { Mask = mask, BlendMode = BigEndian.U16(t, m + 6) };
			}

			return SbixGraphic(type, _sbix.Slice(b + 8, p - o - 8), x, y);
		}

		// One sbix graphic type by PDF filter; other types have no bitmap.
		BitmapGlyph SbixGraphic(string type, ReadOnlyMemory<byte> data, int x, int y) => type switch {
			"png " => new BitmapGlyph(BitmapEncoding.Png, data, x, y, 0, 0, _sbixPpem),
			"jpg " => new BitmapGlyph(BitmapEncoding.Jpeg, data, x, y, 0, 0, _sbixPpem),
			"tiff" => new BitmapGlyph(BitmapEncoding.Tiff, data, x, y, 0, 0, _sbixPpem),
			_ => null
		};

		// One CBDT glyph through its CBLC strike's index sub-tables.
		BitmapGlyph GetCbdt(int glyph)
		{
			var t = _cblc.Span;
			int b = _cblcSize;
			// This rejects glyphs outside the strike's start and end glyph range before any
			// sub-table is scanned.
			if (glyph < BigEndian.U16(t, b + 40)
				|| glyph > BigEndian.U16(t, b + 42))
				return null;

			int ppem = t[b + 45];
			int depthFlags = t[b + 46];

			int s = BigEndian.Offset32(t, b);
			int n = BigEndian.Offset32(t, b + 8);
			BigEndian.CheckArray(t, s, n, 8);

			for (int i = 0; i < n; i++)
			{
				int r = s + 8 * i;
				int a = BigEndian.U16(t, r);
				int z = BigEndian.U16(t, r + 2);
				if (glyph < a || glyph > z)
					continue;

				// The sub-table offset is relative to the array start s. The header's last field,
				// at p+4, is the image data offset into CBDT, which the per-glyph offset o is
				// added to.
				int p = s + BigEndian.Offset32(t, r + 4);
				BigEndian.Check(t, p, 8);
				int form = BigEndian.U16(t, p);
				int imageFormat = BigEndian.U16(t, p + 2);
				int header = BigEndian.Offset32(t, p + 4);

				// The glyph's offset and length within the image data, by index sub-table format;
				// formats 2 and 5 carry big metrics after the image size.
				int o, x;
				int bigMetrics = -1;
				switch (form)
				{
					case 1:
						o = BigEndian.Offset32(t, p + 8 + 4 * (glyph - a));
						x = BigEndian.Offset32(t, p + 12 + 4 * (glyph - a)) - o;
						break;
					case 3:
						o = BigEndian.U16(t, p + 8 + 2 * (glyph - a));
						x = BigEndian.U16(t, p + 10 + 2 * (glyph - a)) - o;
						break;
					case 2:
						x = BigEndian.Offset32(t, p + 8);
						// With a constant image size of 200 and glyph a+3, o = 600. The product is
						// computed in long before the cast.
						o = (int)((long)x * (glyph - a));
						bigMetrics = p + 12;
						break;
					case 4:
					{
						int m = BigEndian.Offset32(t, p + 8);
						// The array holds m+1 glyph/offset pairs, because the pair after the last
						// glyph supplies its end offset.
						BigEndian.CheckArray(t, p + 12, m + 1L, 4);
						int pairs = -1;
						for (int j = 0; j < m; j++)
							if (BigEndian.U16(t, p + 12 + 4 * j) == glyph)
							{
								pairs = j;
								break;
							}
						if (pairs < 0)
							return null;
						o = BigEndian.U16(t, p + 14 + 4 * pairs);
						x = BigEndian.U16(t, p + 18 + 4 * pairs) - o;
						break;
					}
					case 5:
					{
						x = BigEndian.Offset32(t, p + 8);
						bigMetrics = p + 12;
						int gc = BigEndian.Offset32(t, p + 20);
						BigEndian.CheckArray(t, p + 24, gc, 2);
						int at = -1;
						for (int j = 0; j < gc; j++)
							if (BigEndian.U16(t, p + 24 + 2 * j) == glyph)
							{
								at = j;
								break;
							}
						if (at < 0)
							return null;
						o = (int)((long)x * at);
						break;
					}
					default:
						return null;
				}

				return x <= 0 ? null : ReadCbdtImage(imageFormat, header + o, x, bigMetrics, ppem, depthFlags);
			}

			return null;
		}

		// The image data at the CBDT-relative position: the small or big metrics (or the index
		// sub-table's big metrics for the formats without their own), then the format's payload:
		// PNG, uncompressed rows, or a composite's list of placed component glyphs. Y-up with the
		// origin on the pixels' bottom edge.
		BitmapGlyph ReadCbdtImage(int format, int position, int length, int bigMetrics, int ppem, int bitDepth)
		{
			var t = _cbdt.Span;
			BigEndian.Check(t, position, length);
			var data = t.Slice(position, length);
			// The metrics header is 5 bytes for the small-metrics formats and 8 bytes for the
			// big-metrics ones. Formats 5 and 19 store no metrics in the image data and must take
			// the index sub-table's big metrics instead.
			int header = format switch { 1 or 2 or 8 or 17 => 5, 6 or 7 or 9 or 18 => 8, 5 or 19 => 0, _ => -1 };

			System.ReadOnlySpan<byte> met;
			if (header > 0)
			{
				BigEndian.Check(data, 0, header);
				// Only the first four bytes are read (height, width, horizontal bearing X and Y),
				// which small and big metrics lay out alike.
				met = data.Slice(0, 4);
			}
			else if (header == 0 && bigMetrics >= 0)
			{
				BigEndian.Check(_cblc.Span, bigMetrics, 8);
				met = _cblc.Span.Slice(bigMetrics, 4);
			}
			else
				return null;

			byte height = met[0], width = met[1];
			sbyte left = unchecked((sbyte)met[2]), topOffset = unchecked((sbyte)met[3]);
			double x = left;
			// Bottom is the top bearing minus the height: for example, height 10 and bearingY 8
			// put the bottom at -2.
			double y = topOffset - height;
			int payload = position + header, end = position + length;
			switch (format)
			{
				case 17 or 18 or 19:
				{
					// The PNG formats store a 32-bit data length right after the metrics, and the
					// PNG bytes follow it.
					int u = BigEndian.Offset32(data, header);
					BigEndian.Check(data, header + 4, u);

					return new BitmapGlyph(BitmapEncoding.Png, _cbdt.Slice(payload + 4, u), x, y, width, height, ppem);
				}

				// Bit depths outside 1, 2, 4, 8 and 32, or an empty bitmap, fall through to the
				// default case and give no glyph.
				case 1 or 2 or 5 or 6 or 7 when bitDepth is 1 or 2 or 4 or 8 or 32 && width > 0 && height > 0:
				{
					var g = new BitmapGlyph(BitmapEncoding.Rgb24, _cbdt.Slice(payload, end - payload), x, y, width,
						height, ppem)
					{
						BitDepth = bitDepth,
						BitAligned = format is 2 or 5 or 7
					};
					return g;
				}

				case 8 or 9:
				{
					// Format 8 has one pad byte after its 5-byte small metrics, so the component
					// count starts one byte later than in format 9.
					int s = payload + (format == 8 ? 1 : 0), count = BigEndian.U16(t, s);
					BigEndian.CheckArray(t, s + 2, count, 4);
					// Each component takes 4 bytes: a glyph id and signed x and y offsets. The
					// list must also end inside this glyph's own image length.
					if (s + 2 + 4 * count > end)
						return null;
					var components = new BitmapComponent[count];
					for (int j = 0; j < count; j++)
					{
						int r = s + 2 + 4 * j;
						components[j] = new BitmapComponent(BigEndian.U16(t, r), unchecked((sbyte)t[r + 2]),
							unchecked((sbyte)t[r + 3]));
					}

					return new BitmapGlyph(BitmapEncoding.Composite, ReadOnlyMemory<byte>.Empty, x, y, width, height,
						ppem)
					{ Components = components };
				}

				default:
					return null;
			}
		}
	}
}
