using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Garrarix.Pdf.Fonts.Color;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Fonts;

/// <summary>
/// A colour font, embedded as Type 3 fonts whose glyph programs are painted by the font's
/// colour glyph painter.
/// </summary>
/// <remarks>
/// Type 3 is the one PDF font where the content streams of the glyphs *are* the glyph programs,
/// and each resource carries a ToUnicode map, so a text extractor gets the text back. One font
/// resource holds 256 glyphs - so a text using more colour glyphs than that switches between
/// several resources (PdfCanvas.ShowText does this). Each glyph is recorded by its Unicode text
/// rather than its code, so extraction does not depend on the encoding.
/// </remarks>
public sealed class PdfColorFont:PdfFont
{
	/// <summary>The glyph limit of one Type 3 font (the character codes it is addressed by).</summary>
	public  const int MaxCodes=256;

	/// <summary>The glyph limit of a colour font overall, over all its resources.</summary>
	public const int MaxGlyphs=65536;

	readonly Garrarix.Pdf.Fonts.Color.ColorGlyphPainter _painter;
	readonly PdfColorFontOptions _options;
	Garrarix.Pdf.Fonts.Color.ColorGlyphPainter? _projectionPainter;
	bool _written;

	readonly object _gate=new();
	readonly Dictionary<(int Glyph,string Text),int> _codes=new();
	readonly List<(int Glyph,string Text)> _slots=new(); // by code
	readonly List<Part> _parts=new();
	readonly object _projectionGate=new();

	public PdfColorFont(OpenTypeFont font,PdfColorFontOptions? options=null)
	{
		ArgumentNullException.ThrowIfNull(font);
		options??=PdfColorFontOptions.Default;

		var permissions=font.EmbeddingPermissions;
		// Only a licence with the Restricted bit and neither PreviewAndPrint nor Editable refuses
		// embedding; either of those bits allows it.
		if(!options.IgnoreEmbeddingRestrictions
		 &&(permissions&(FontEmbeddingPermissions.Restricted|FontEmbeddingPermissions.PreviewAndPrint|FontEmbeddingPermissions.Editable))
		 ==FontEmbeddingPermissions.Restricted)
			throw new System.InvalidOperationException(
				"The licence of "+font.PostScriptName+" does not allow embedding (restricted licence). "+
				"Use another font, or set IgnoreEmbeddingRestrictions if you hold the rights.");

		Font=font;
		Palette=options.Palette;
		Shaper=options.Shaper??OpenTypeShaper.Instance;
		ShapingOptions=options.Shaping??TextShapingOptions.Default;
		_options=options;
		_painter=new ColorGlyphPainter(font,options.Palette,options.PreferredPixelsPerEm,options.SvgGlyphs,4194304L)
		{
			TextColor=options.TextColorRgb
		};
	}

	/// <summary>The font the colours and shapes come from.</summary>
	public OpenTypeFont Font{get;}

	/// <summary>The palette layers are coloured with.</summary>
	public int Palette{get;}

	/// <summary>How many palettes the font has (0 when it has none).</summary>
	public int PaletteCount=>_painter.PaletteCount;

	/// <summary>How text is shaped (into glyphs) before it is shown.</summary>
	public ITextShaper Shaper{get;}

	/// <summary>The options glyphs are shaped with by default.</summary>
	public TextShapingOptions ShapingOptions{get;}

	/// <summary>How many glyph codes have been given out over all resources.</summary>
	public int CodeCount{get{lock(_gate)return _slots.Count;}}

	/// <summary>How many font resources the glyphs coded so far need (at least 1), 256 glyphs each.</summary>
	public int FontResourceCount{get{lock(_gate)return System.Math.Max(1,(_slots.Count+MaxCodes-1)/MaxCodes);}}

	protected internal override bool UsesHexStrings=>true;

	/// <summary>True when the painter has a colour rendering for the glyph.</summary>
	public bool HasColorGlyph(int glyphId)=>_painter.GetKind(glyphId)!=ColorGlyphKind.Outline;

	/// <summary>Shapes text with the font, using the colour font's own shaper and options by default.</summary>
	public ShapedText Shape(string text,TextShapingOptions? options=null)
	{
		ArgumentNullException.ThrowIfNull(text);
		return Shaper.Shape(Font,text.AsSpan(),options??ShapingOptions);
	}

	/// <summary>How wide the text is at a size, in points.</summary>
	public double MeasureText(string text,double fontSize,TextShapingOptions? options=null)
		=>Shape(text,options).GetWidth(fontSize);

	public override void Encode(ReadOnlySpan<char> text,IBufferWriter<byte> destination)
	{
		ArgumentNullException.ThrowIfNull(destination);
		EncodeIn(this,text,destination);
	}

	internal override bool TryEncodeRuns(ReadOnlySpan<char> text,IBufferWriter<byte> destination,List<FontRun> runs)
	{
		ArgumentNullException.ThrowIfNull(destination);
		ArgumentNullException.ThrowIfNull(runs);

		var shaped=Shaper.Shape(Font,text,ShapingOptions);
		var texts=PdfEmbeddedFont.ClusterTexts(shaped);

		// Every code first, so a glyph past the first resource does not change the codes the ones
		// before it got.
		var codes=new int[shaped.Count];
		// A code is the glyph's slot index over all resources, so these calls can grow the part
		// list that Resource reads below.
		for(var i=0;i<codes.Length;i++)codes[i]=GetCode(shaped[i].GlyphId,texts[i]);

		// Then the bytes, in runs of a resource.
		var run=destination.GetSpan(codes.Length);
		PdfFont? current=null;
		var length=0;
		for(var i=0;i<codes.Length;i++)
		{
			// The high part of a code picks the resource and the low part is the byte in it: code
			// 300 is byte 44 of resource 1, the first Part.
			var resource=Resource(codes[i]/MaxCodes);
			run[i]=(byte)(codes[i]%MaxCodes);
			// A new run starts only when the resource changes: codes 10, 300, 301, 12 give runs of
			// 1, 2 and 1 bytes.
			if(!ReferenceEquals(resource,current))
			{
				if(length>0)
					runs.Add(new FontRun(current!,length));
				current=resource;
				length=0;
			}
			length++;
		}
		if(length>0)
			runs.Add(new(current!,length));

		destination.Advance(codes.Length);
		return true;
	}

	public int GetCode(int glyphId,string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		// The unsigned compare also rejects negative ids.
		if((uint)glyphId>=(uint)Font.GlyphCount)
			throw new ArgumentOutOfRangeException(nameof(glyphId),glyphId,"The font has "+Font.GlyphCount+" glyphs.");

		lock(_gate)
		{
			// The key is glyph plus text, so one glyph reached from different text gets separate
			// codes and extracts correctly. Known pairs are found before the written check, so
			// they still encode after writing.
			if(_codes.TryGetValue((glyphId,text),out var code))return code;

			if(_written)
				throw new InvalidOperationException(
				 "The font has already been written to the document; text that needs new glyphs needs a new PdfColorFont.");

			// 65536 is 256 resources of 256 codes each.
			if(_slots.Count>=MaxGlyphs)
				throw new InvalidOperationException(
				 $"The colour font has used all {MaxGlyphs} glyph codes; split the text over several PdfColorFont instances.");

			// Codes are dense and given in order of first use, so a code is also its index in
			// _slots.
			code=_slots.Count;
			_slots.Add((glyphId,text));
			_codes.Add((glyphId,text),code);
			return code;
		}
	}

	internal override int GlyphIdOf(ReadOnlySpan<byte> code)
	{
		// Codes of this font are single bytes; any other length has no glyph.
		if(code.Length!=1)return -1;
		lock(_gate)return code[0]<_slots.Count?_slots[code[0]].Glyph:-1;
	}

	internal override bool TryGetGlyphMetrics(ReadOnlySpan<byte> codes,out double width,out PdfRectangle ink,out int length)
		=>TryGetGlyphMetrics(0,codes,out width,out ink,out length);

	bool TryGetGlyphMetrics(int first,ReadOnlySpan<byte> codes,out double width,out PdfRectangle ink,out int length)
	{
		width=0;
		ink=default;
		// One byte is consumed even when the lookup fails.
		length=1;
		if(codes.IsEmpty)return false;

		int glyph;
		lock(_gate)
		{
			// A Part passes its own start, so its byte maps back to the owner's code.
			if(first+codes[0]>=_slots.Count)return false;
			glyph=_slots[first+codes[0]].Glyph;
		}

		var unitsPerPdf=1000.0/Font.UnitsPerEm;
		width=System.Math.Round(Font.GetAdvanceWidth(glyph)*unitsPerPdf,3);

		var box=_painter.GetBounds(glyph);
		ink=new(box.Left*unitsPerPdf,box.Bottom*unitsPerPdf,box.Right*unitsPerPdf,box.Top*unitsPerPdf);
		return true;
	}

	internal override bool PaintsOwnGlyphs=>true;

	internal override bool TryGetGlyphLayers(ReadOnlySpan<byte> codes,List<GlyphLayer> layers,out double width,out int length)
		=>TryGetGlyphLayers(0,codes,layers,out width,out length);

	bool TryGetGlyphLayers(int first,ReadOnlySpan<byte> codes,List<GlyphLayer> layers,out double width,out int length)
	{
		width=0;
		length=1;
		if(codes.IsEmpty)return false;

		int glyph;
		var pieces=new List<(PdfPath Path,PaletteColor? Color)>();
		lock(_gate)
		{
			if(first+codes[0]>=_slots.Count)return false;
			glyph=_slots[first+codes[0]].Glyph;
			if(!_painter.TryGetLayers(glyph,pieces))
				pieces=null;
		}

		var unitsPerPdf=1000.0/Font.UnitsPerEm;
		width=System.Math.Round(Font.GetAdvanceWidth(glyph)*unitsPerPdf,3);

		// When the painter gives no layers, the glyph is painted later through the projection
		// painter.
		if(pieces is null)
		{
			// No layers to hand over: the glyph is painted as the painter paints it.
			layers.Add(GlyphLayer.Painted(canvas=>PaintInGlyphSpace(canvas,glyph)));
			return true;
		}

		var toPdf=new PdfMatrix(unitsPerPdf,0,0,unitsPerPdf,0,0);
		foreach(var piece in pieces)
		{
			var path=piece.Path;
			if(path.IsEmpty)continue;
			var inPdf=path.Transform(toPdf);

			// Palette components are 0 to 255 and layers take 0 to 1. A piece without a palette
			// colour follows the text colour.
			layers.Add(piece.Color is {} color
			 ?new(inPdf,color.Red/255.0,color.Green/255.0,color.Blue/255.0,color.Alpha/255.0,false)
			 :GlyphLayer.InTextColor(inPdf,1.0));
		}
		return true;
	}

	internal override string? DecodeCodes(ReadOnlySpan<byte> codes)=>DecodeCodes(0,codes);

	string? DecodeCodes(int first,ReadOnlySpan<byte> codes)
	{
		var texts=new List<string>(codes.Length);
		lock(_gate)
			foreach(var code in codes)
			{
				if(first+code>=_slots.Count)return null;
				texts.Add(_slots[first+code].Text);
			}
		return PdfEmbeddedFont.ReadingOrder(texts);
	}

	protected internal override PdfObject CreateObject(PdfResourceWriter writer)=>WriteResource(writer,0);

	// The second and later resources - written as their own objects, sharing this font's codes.
	PdfFont Resource(int index)
	{
		// Resource 0 is this font itself; only later resources are Parts.
		if(index==0)return this;

		lock(_gate)
		{
			while(_parts.Count<index)_parts.Add(new(this,_parts.Count+1));
			return _parts[index-1];
		}
	}

	PdfDictionary WriteResource(PdfResourceWriter writer,int index)
	{
		ArgumentNullException.ThrowIfNull(writer);

		List<(int Glyph,string Text)> slots;
		PdfCanvas canvas;
		(int Start,int End)[] spans;
		Dictionary<int,(int Start,int End)> ranges;
		double scale;
		ReadOnlyMemory<byte> content;
		var procedures=new PdfDictionary();
		var encoding=new PdfArray{PdfInteger.Of(0)};
		var widths=new PdfArray();

		double left=0,bottom=0,right=0,top=0;

		// The glyphs this resource holds; from here on no new glyph gets a code (GetCode checks).
		lock(_gate)
		{
			// Writing any resource, a Part too, closes the font to new codes.
			_written=true;

			// The clamp keeps the range valid when a resource has no codes: with 300 codes,
			// resource 1 holds codes 256 to 299, 44 glyphs.
			var first=System.Math.Min(index*MaxCodes,_slots.Count);
			slots=_slots.GetRange(first,System.Math.Min(MaxCodes,_slots.Count-first));
		}

		// A font needs at least one glyph.
		if(slots.Count==0)slots.Add((0,string.Empty));

		// Painted once per distinct glyph (text repeats them).
		canvas=new((PdfDictionary?)null);
		spans=new(int Start,int End)[slots.Count];
		ranges=new();
		for(var i=0;i<slots.Count;i++)
		{
			var glyph=slots[i].Glyph;
			// Slots that share a glyph but differ in text share one painted span.
			if(!ranges.TryGetValue(glyph,out var span))
			{
				// Each glyph's program is the slice of the shared canvas content written while it
				// was painted.
				var start=canvas.Content.Length;
				// Output left by a failed paint stays in the content but lies outside every span.
				span=TryPaint(canvas,glyph)
				 ?(start,canvas.Content.Length)
				 :(start,start); // no layers: an empty procedure

				ranges[glyph]=span;
			}
			spans[i]=span;
		}

		// CharProcs are in the font's own units; text space is thousandths.
		scale=1000.0/Font.UnitsPerEm;
		content=canvas.Content;
		// All glyph procedures share the resources of the one canvas.
		var resources=writer.WriteResources(canvas.Resources);

		// The bounds start at zero, so FontBBox always contains the glyph origin.
		for(var code=0;code<slots.Count;code++)
		{
			var glyph=slots[code].Glyph;
			var advance=System.Math.Round(Font.GetAdvanceWidth(glyph)*scale,3);
			var box=_painter.GetBounds(glyph);

			left=System.Math.Min(left,box.Left*scale);
			bottom=System.Math.Min(bottom,box.Bottom*scale);
			right=System.Math.Max(right,box.Right*scale);
			top=System.Math.Max(top,box.Top*scale);

			var(start,end)=spans[code];
			// d0 sets only the advance, which leaves the procedure free to set its own colours; d1
			// would forbid that.
			var header=Format(advance)+" 0 d0\nq "
			        +Format(scale)+" 0 0 "+Format(scale)+" 0 0 cm\n";

			// The last two bytes hold the closing "Q\n" that balances the "q" in the header.
			var bytes=new byte[header.Length+(end-start)+2];
			Encoding.ASCII.GetBytes(header.AsSpan(),bytes);
			content.Span.Slice(start,end-start).CopyTo(bytes.AsSpan(header.Length));
			"Q\n"u8.CopyTo(bytes.AsSpan(bytes.Length-2));

			// Codes here are below 256, so two hex digits give unique names, g00 to gFF.
			var name=PdfName.Of(GlyphName(code));
			procedures.Add(name,writer.Write(new Fixed(writer.CreateStream(new PdfDictionary(),bytes))));
			encoding.Add(name);
			widths.Add(Number(advance));
		}

		// The font descriptor: a Type 3 font has no file.
		var postScriptName=Font.PostScriptName;
		var descriptor=new PdfDictionary
		{
			{ PdfName.Type,FontNames.FontDescriptor },
			{ FontNames.FontName,PdfName.Of(postScriptName) },
			{ FontNames.Flags,PdfInteger.Of(4) }, // Nonsymbolic
			{ FontNames.ItalicAngle,Number(Font.ItalicAngle) },
			{ FontNames.Ascent,Number(Font.Ascender*scale) },
			{ FontNames.Descent,Number(Font.Descender*scale) },
			{ FontNames.CapHeight,Number(Font.CapHeight*scale) }
		};

		var toUnicode=writer.Write(new Fixed(writer.CreateStream(new PdfDictionary(),
		 ToUnicodeCMap.Write(slots.Select((slot,code)=>(code,slot.Text)),1))));

		// Codes in this resource run from 0 to slots.Count-1, matching the Differences, Widths and
		// ToUnicode entries.
		PdfDictionary resource=new()
		{
			{ PdfName.Type,PdfName.Font },
			{ PdfName.Subtype,Type3 },
			{ PdfName.Of("Name"),PdfName.Of(postScriptName) },
			{ FontNames.FontBBox,Numbers(System.Math.Floor(left),System.Math.Floor(bottom),
			                             System.Math.Ceiling(right),System.Math.Ceiling(top)) },
			{ FontMatrix,Numbers(0.001,0,0,0.001,0,0) },
			{ CharProcs,procedures },
			{ FontNames.Encoding,new PdfDictionary
				{
					{ PdfName.Type,FontNames.Encoding },
					{ Differences,encoding }
				}},
			{ FirstChar,PdfInteger.Of(0) },
			{ LastChar,PdfInteger.Of(slots.Count-1) },
			{ PdfName.Of("Widths"),widths },
			{ FontNames.FontDescriptor,writer.Write(new Fixed(descriptor)) },
			{ PdfName.Resources,resources },
			{ FontNames.ToUnicode,toUnicode }
		};
		return resource;
	}

	/// <summary>Paints a glyph as the painter paints it, its font units scaled to the thousandths of glyph space.</summary>
	void PaintInGlyphSpace(PdfCanvas canvas,int glyph)
	{
		// TryGetLayers uses _painter under _gate; this path paints with a painter and lock of its
		// own, so painting here never holds _gate.
		lock(_projectionGate)
		{
			_projectionPainter??=new(Font,_options.Palette,_options.PreferredPixelsPerEm,_options.SvgGlyphs,4194304L)
			{
				TextColor=_options.TextColorRgb
			};

			var scale=1000/System.Convert.ToDouble(Font.UnitsPerEm);
			canvas.SaveState().Transform(scale,0,0,scale,0,0);
			_projectionPainter.Paint(canvas,glyph);
			canvas.RestoreState();
		}
	}

	bool TryPaint(PdfCanvas canvas,int glyph)
	{
		// The depth on entry is what a failed paint is unwound back to.
		var depth=canvas.SavedStateDepth;
		try
		{
			_painter.Paint(canvas,glyph);
			return true;
		}
		catch(Exception exception) when(exception is System.IO.InvalidDataException
		                             or System.ArgumentException)
		{
			// The canvas contract requires the state balance restored.
			if(canvas.HasOpenPath)canvas.EndPath();
			while(canvas.SavedStateDepth>depth)canvas.RestoreState();
			return false;
		}
	}

	static string GlyphName(int code)=>"g"+code.ToString("X2",CultureInfo.InvariantCulture);

	static string Format(double value)=>value.ToString("0.######",CultureInfo.InvariantCulture);

	static PdfObject Number(double value)
	{
		var rounded=System.Math.Round(value,3);
		// Whole values become integers only below 1e15, where the cast to long is exact: 500.0004
		// gives 500, 12.3456 gives the real 12.346.
		return rounded==System.Math.Floor(rounded)&&System.Math.Abs(rounded)<1e15
		 ?PdfInteger.Of((long)rounded)
		 :new PdfReal(rounded);
	}

	static PdfArray Numbers(params ReadOnlySpan<double> values)
	{
		var array=new PdfArray();
		foreach(var value in values)array.Add(Number(value));
		return array;
	}

	static readonly PdfName Type3=PdfName.Of("Type3");
	static readonly PdfName FontMatrix=PdfName.Of("FontMatrix");
	static readonly PdfName CharProcs=PdfName.Of("CharProcs");
	static readonly PdfName Differences=PdfName.Of("Differences");
	static readonly PdfName FirstChar=PdfName.Of("FirstChar");
	static readonly PdfName LastChar=PdfName.Of("LastChar");

	/// <summary>The font's name and kind.</summary>
	public override string ToString()
		=>string.Create(CultureInfo.InvariantCulture,$"{Font.PostScriptName} (colour, Type 3)");

	/// <summary>
	/// One of a colour font's Type 3 resources beyond the first: its glyph codes start at
	/// <c>Index*256</c> in the owner's map, and it is written as its own Type 3 object.
	/// </summary>
	internal sealed class Part:PdfFont
	{
		public Part(PdfColorFont owner,int index){Owner=owner;Index=index;}

		public PdfColorFont Owner{get;}
		public int Index{get;}

		internal override bool PaintsOwnGlyphs=>true;
		protected internal override bool UsesHexStrings=>true;

		/// <summary>
		/// Resource 2 starts at owner code 512.
		/// </summary>
		int First=>Index*MaxCodes;

		public override void Encode(ReadOnlySpan<char> text,IBufferWriter<byte> destination)
		{
			ArgumentNullException.ThrowIfNull(destination);
			Owner.EncodeIn(this,text,destination);
		}

		public override string ToString()=>string.Create(CultureInfo.InvariantCulture,$"{Owner} resource {Index+1}");

		internal override bool TryEncodeRuns(ReadOnlySpan<char> text,IBufferWriter<byte> destination,List<FontRun> runs)
			=>Owner.TryEncodeRuns(text,destination,runs);

		internal override bool TryGetGlyphMetrics(ReadOnlySpan<byte> codes,out double width,out PdfRectangle ink,out int length)
			=>Owner.TryGetGlyphMetrics(First,codes,out width,out ink,out length);

		internal override bool TryGetGlyphLayers(ReadOnlySpan<byte> codes,List<GlyphLayer> layers,out double width,out int length)
			=>Owner.TryGetGlyphLayers(First,codes,layers,out width,out length);

		internal override string? DecodeCodes(ReadOnlySpan<byte> codes)=>Owner.DecodeCodes(First,codes);

		protected internal override PdfObject CreateObject(PdfResourceWriter writer)=>Owner.WriteResource(writer,Index);
	}

	/// <summary>Encodes the text, and throws when part of it belongs to a font resource other than <paramref name="resource"/>.</summary>
	void EncodeIn(PdfFont resource,ReadOnlySpan<char> text,IBufferWriter<byte> destination)
	{
		// Every run must belong to the resource the text is shown with.
		var runs=new List<FontRun>(1);
		TryEncodeRuns(text,destination,runs);

		// A text whose codes fall in two resources, such as codes 10 and 300, fails here even when
		// shown with the first of them.
		foreach(var run in runs)
			if(!ReferenceEquals(run.Font,resource))
				throw new InvalidOperationException(
				 "The text has glyphs in another font resource of this colour font "+
				 "(each holds 256 glyphs); show it with PdfCanvas.ShowText, which switches between them.");
	}
}
