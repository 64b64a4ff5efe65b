namespace Garrarix.Pdf.Layout;

using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Engine;

/// <summary>Numbered and bulleted list items, each a marker beside its indented body</summary>
public static class ListContent
{
	/// <summary>A list item whose Body fills the room to the right of its marker</summary>
	/// <remarks>Size defaults to 10 points, line height to 1.25 and color to black</remarks>
	public static IContent ListItem(this IContent content, string marker, Action<IContent> item, double indent = 18,
		double? size = null, double? lineHeight = null, PdfColor? color = null)
		=> ListItem(content, marker, item, null, indent, size, lineHeight, color);

	/// <summary>A list item whose marker carries classes that theme rules can style</summary>
	/// <remarks>A single roman-looking letter that follows a lettered list continues that list</remarks>
	public static IContent ListItem(this IContent content, string marker, Action<IContent> item, string? cls,
		double indent = 18, double? size = null, double? lineHeight = null, PdfColor? color = null)
	{
		ArgumentNullException.ThrowIfNull(content);
		ArgumentNullException.ThrowIfNull(marker);
		ArgumentNullException.ThrowIfNull(item);
		var numbering = ListContent.Numbering(marker);
		// Numbering reads a lone "i" or "I" as roman. After a lettered list of the same case, that
		// letter continues the lettered list. So "i." after "h." stays LowerAlpha, while "I."
		// after "h." is still UpperRoman.
		if (numbering is "LowerRoman" or "UpperRoman" && PreviousList(content) is { } roman
			&& roman.ListNumbering is "LowerAlpha" or "UpperAlpha")
		{
			// This trims the same way Numbering does, so these are exactly the characters it
			// classified.
			var digits = marker.Trim().TrimEnd('.', ')', ':').TrimStart('(');
			if (digits is { Length: 1 } && (roman.ListNumbering == "LowerAlpha"
				? char.IsAsciiLetterLower(digits[0]) : char.IsAsciiLetterUpper(digits[0])))
				numbering = roman.ListNumbering!;
		}
		return ListItem(content, marker, numbering, item, indent, size, lineHeight, color, false, null, cls);
	}

	/// <summary>Writes the marker and its body as one list item, tagged for the document structure</summary>
	/// <param name="firstOnPage">Whether the item is the first of its list, which then starts a new list</param>
	/// <param name="marker">Shapes the marker the item is given, or null to keep it as it is</param>
	internal static IContent ListItem(this IContent content, string label, string numbering, Action<IContent> item,
		double indent, double? size, double? lineHeight, PdfColor? color, bool firstOnPage,
		Func<ListMarker, ListMarker>? marker = null, string? classes = null)
	{
		var builder = content as ContentBuilder;
		// The item joins the previous list only when the last node is tagged as a list with the
		// same numbering. Otherwise a fresh key starts a new list. Items are grouped into one list
		// by sharing this key object.
		var lister = !firstOnPage && PreviousList(content) is { } previous
			&& previous.ListNumbering == numbering
			? previous.Key : new object();
		var written = content.Indent(indent, c =>
		{
			// Given records which of size, line height and color the caller passed, so theme rules
			// only fill in the rest. It replaces the all-true default the constructor sets.
			var mark = new ListMarker(label, size ?? 10, lineHeight ?? 1.25,
				color ?? DeviceGray.Black) { Room = indent, Classes = string.IsNullOrWhiteSpace(classes) ? null : classes,
				Given = (size is not null, lineHeight is not null, color is not null) };
			mark = marker is not null ? marker(mark) : mark;
			c.Add(mark);
			if (c is ContentBuilder alt)
			{
				// The marker was just added, so LastNode is the marker and is tagged as the label.
				alt.LastNode.Structure = StructureHint.Of("Lbl", alt.LastNode);
				if (mark.Check is { } ticked)
					alt.LastNode.ActualText = ticked ? "☑" : "☐";
				// Wrapping the body in a zero indent makes it a single node, so the whole body can
				// be tagged LBody.
				c.Indent(0, item);
				alt.LastNode.Structure = StructureHint.Of("LBody", alt.LastNode);
			}
			else item(c);
		});
		// After Indent, LastNode is the whole indented item. It is tagged LI under an L step keyed
		// by lister, so items that share the key sit in one list.
		if (builder?.LastNode is { } node)
			node.Structure = new StructureHint(new[]
			{
				new StructureStep("L", lister, numbering),
				new StructureStep("LI", node)
			});
		return written;
	}

	private static StructureStep? PreviousList(IContent content)
	{
		// Only the first step of the last node's path is looked at, and it must be a list.
		if (content is ContentBuilder { LastNode.Structure.Path: { Count: >= 1 } path } && path[0].Role == "L")
			return path[0];
		return null;
	}

	/// <summary>The numbering style a marker's text implies</summary>
	internal static string Numbering(string marker)
	{
		// Markers are compared without surrounding brackets and punctuation. "(a)" becomes "a" and
		// "1.2." becomes "1.2".
		var digits = marker.Trim().TrimEnd('.', ')', ':').TrimStart('(');
		if (digits.Length == 0) return "Unordered";
		// Decimal must start with a digit and hold no empty part: "3.1" is Decimal, "1..2" is not.
		if (char.IsAsciiDigit(digits[0]) && digits.All(c => char.IsAsciiDigit(c) || c == '.')
			&& !digits.Contains("..", StringComparison.Ordinal)) return "Decimal";
		// Several roman letters read as roman, but a single letter does only for "i". So "c" is
		// LowerAlpha and "cd" is LowerRoman.
		if (digits.All(c => "ivxlcdm".Contains(c, StringComparison.Ordinal))
			&& (digits.Length > 1 || digits == "i")) return "LowerRoman";
		if (digits.All(c => "IVXLCDM".Contains(c, StringComparison.Ordinal))
			&& (digits.Length > 1 || digits == "I")) return "UpperRoman";
		if (digits.Length == 1 && char.IsAsciiLetterLower(digits[0])) return "LowerAlpha";
		if (digits.Length == 1 && char.IsAsciiLetterUpper(digits[0])) return "UpperAlpha";
		return digits switch
		{
			"•" or "●" or "⚫" => "Disc",
			"○" or "◦" or "⚪" => "Circle",
			"■" or "□" or "▪" or "▫" => "Square",
			_ => "Unordered"
		};
	}
}

/// <summary>The marker drawn to the left of a list item's body</summary>
internal sealed class ListMarker : IStyledElement, IElement, IShrinkableElement
{
	private static readonly PdfStandardFont Font = PdfStandardFont.Helvetica;
	private string _text;
	private double _size;
	private double _lineHeight;
	private PdfColor _color;
	private ComposedLine? _line;

	public ListMarker(string text, double size, double lineHeight, PdfColor color)
	{
		_text = text;
		_size = size;
		_lineHeight = lineHeight;
		_color = color;
		// All three count as given unless the creator sets Given, so a marker built directly keeps
		// its own style under theme rules.
		Given = (true, true, true);
	}

	/// <summary>The least height the marker needs left in the area</summary>
	public double Keep { get; init; }
	/// <summary>How far below the top the marker's baseline sits; when null the marker is centred in its line</summary>
	public double? Baseline { get; init; }
	/// <summary>Whether the marker is a checkbox, ticked when true</summary>
	public bool? Check { get; init; }
	/// <summary>The room left for the marker; a wider marker is squeezed to fit it</summary>
	public double Room { get; init; }
	public bool MeasuresFirstBlock { get; init; }
	/// <summary>The classes theme rules pick the marker's styling by</summary>
	public string? Classes { get; init; }
	/// <summary>Which of size, line-height and color the call gave rather than left to the theme</summary>
	public (bool Size, bool LineHeight, bool Color) Given { get; init; }

	/// <summary>
	/// _line is copied so a marker already styled keeps its composed line.
	/// </summary>
	internal ListMarker Shaped(double keep, double? baseline, bool? check, bool measure = false)
		=> new(_text, _size, _lineHeight, _color) { _line = _line, Keep = keep, Baseline = baseline, Check = check, Room = Room, MeasuresFirstBlock = measure, Classes = Classes, Given = Given };

	/// <summary>A copy with a new baseline and kept height</summary>
	internal ListMarker Measured(double? baseline, double keep)
		=> new(_text, _size, _lineHeight, _color) { _line = _line, Keep = keep, Baseline = baseline, Check = Check, Room = Room, Classes = Classes, Given = Given };

	/// <summary>The marker restyled by theme rules: a size, line-height or color a rule sets replaces the marker's own unless the call gave it</summary>
	internal IElement Styled(TextStyle style, StyleProps classes)
	{
		// A rule's Size or RelativeSize counts as setting the size, and the resolved style size is
		// then taken.
		var size = !Given.Size
			&& (classes.Size is not null || classes.RelativeSize is not null) ? style.Size : _size;
		var lineHeight = !Given.LineHeight
			&& (classes.LineHeight is not null || classes.FixedLineHeight is not null) ? style.LineHeight : _lineHeight;
		var color = !Given.Color && classes.Color is not null ? style.Color : _color;
		return new ListMarker(_text, size, lineHeight, color)
		{
			Keep = Keep, Baseline = Baseline, Check = Check, Room = Room,
			MeasuresFirstBlock = MeasuresFirstBlock
		}.Styled(style);
	}

	/// <summary>
	/// Need is at least Keep, the line height and the baseline plus a quarter size below it. For
	/// example, size 10 with line height 1.25 gives 12.5, and a baseline of 14 raises it to 16.5.
	/// </summary>
	private double Need => Math.Max(Keep, Math.Max(_size * _lineHeight, (Baseline ?? 0) + _size * 0.25));

	public SpacePlan Measure(Size available)
		=> available.Height + 1e-6 < Need ? SpacePlan.Wrap() : SpacePlan.Full(0, 0);

	/// <summary>
	/// When shrunk, the marker takes no room and never wraps.
	/// </summary>
	public SpacePlan MeasureShrunk(Size available) => SpacePlan.Full(0, 0);

	public IElement Styled(TextStyle style)
	{
		// The marker keeps its own size, line height and color, and drops decorations and offsets
		// the body's style would pass on.
		var marker = style with
		{
			Size = _size, LineHeight = _lineHeight, Color = _color,
			Underline = false, Strike = false, Rise = 0, LetterSpacing = 0, Inline = null, Object = null
		};
		var line = Typesetter.Line(_text, marker);
		return new ListMarker(_text, _size, _lineHeight, _color)
		{
			_line = line, Keep = Keep, Baseline = Baseline, Check = Check, Room = Room,
			MeasuresFirstBlock = MeasuresFirstBlock
		};
	}

	public void Draw(IDrawContext context, Size area)
	{
		// A checkbox is drawn, ticked or not
		if (Check is { } ticked)
		{
			DrawCheckBox(context.Canvas, ticked);
			return;
		}
		// A styled marker is set as a composed text line
		if (_line is not null && context is ElementDrawContext elements)
		{
			// A marker wider than its room is squeezed horizontally to fit it
			var width = _line.Width + _size * 0.5;
			if (Room > 0 && width > Room)
			{
				// Scaling by Room / width maps -width to -Room. For example, Room 18 and width 24
				// give 0.75, and -24 × 0.75 = -18, so the marker starts at the room's left edge.
				_ = elements.Canvas.SaveState().Transform(Room / width, 0, 0, 1, 0, 0);
				TextLine.DrawAt(elements.Render, _line, -width, -(Baseline ?? _line.Baseline));
				// Restoring drops the scale so later drawing is not squeezed.
				_ = elements.Canvas.RestoreState();
				return;
			}
			TextLine.DrawAt(elements.Render, _line, -width, -(Baseline ?? _line.Baseline));
			return;
		}
		// Otherwise the marker is set in Helvetica, centred in its line unless a baseline is given
		var metrics = PdfStandardFontMetrics.For(Font);
		var heightLine = _size * _lineHeight;
		// Font metrics are in thousandths of the type size.
		var ascent = metrics.Ascent * _size / 1000;
		var descent = -metrics.Descent * _size / 1000;
		// Centred means equal space above the ascent and below the descent within the line height.
		var down = Baseline ?? (heightLine - (ascent + descent)) / 2 + ascent;
		var width2 = metrics.MeasureText(_text.AsSpan(), _size);
		context.Canvas.SaveState()
			.SetFillColor(_color)
			.BeginText()
			.SetFont(Font, _size)
			.MoveText(-width2 - _size * 0.5, -down)
			.ShowText(_text)
			.EndText()
			.RestoreState();
	}

	/// <summary>A square outline with a tick when ticked, the checked or unchecked box</summary>
	private void DrawCheckBox(PdfCanvas canvas, bool ticked)
	{
		var metrics = PdfStandardFontMetrics.For(Font);
		var heightLine = _size * _lineHeight;
		var ascent = metrics.Ascent * _size / 1000;
		var descent = -metrics.Descent * _size / 1000;
		var down = Baseline ?? (heightLine - (ascent + descent)) / 2 + ascent;
		// The box is 0.72 of the type size and ends half a type size left of the body, the same
		// gap a text marker has.
		var box = _size * 0.72;
		var left = -box - _size * 0.5;
		var top = -down;
		_ = canvas.SaveState()
			.SetStrokeColor(_color)
			.SetLineWidth(_size * 0.07)
			.Rectangle(left, top, box, box)
			.Stroke();
		if (ticked)
			_ = canvas.SetLineWidth(_size * 0.1)
				.MoveTo(left + box * 0.2, top + box * 0.5)
				.LineTo(left + box * 0.42, top + box * 0.22)
				.LineTo(left + box * 0.82, top + box * 0.8)
				.Stroke();
		_ = canvas.RestoreState();
	}

	public override string ToString() => "ListMarker";
}
