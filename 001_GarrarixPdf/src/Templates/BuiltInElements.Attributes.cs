/*
 * Builds the shared attribute lists for the built-in template elements and decides which element
 * kinds take names, transforms and links. E wraps each element's own attributes: it adds block
 * margins for kinds that take them, then WithCssAttributes adds id, style, transform, layer and
 * link attributes, each by kind. CustomNameAttributes gives declared custom elements an implicit
 * id and transforms, and IsNameable then recognises such a Generic definition by that implicit id.
 * The small factories A, Fixed, R, Choice and Point fix each attribute's kind, parser, allowed
 * values and whether it takes bindings. StyleAttributes is the common list of typography and box
 * attributes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates;

internal static partial class BuiltInElements
{
	/// <summary>
	/// Lists the kinds that count as nameable, which decides in WithCssAttributes whether
	/// transform, layer and link attributes follow the id. List is not among them, so it gets an id
	/// but no transforms; Space is, yet WithCssAttributes excludes it separately.
	/// </summary>
	internal static bool IsNameable(ElementKind kind)
	{
		switch (kind)
		{
			case ElementKind.Place:
			case ElementKind.Text:
			case ElementKind.Heading:
			case ElementKind.Space:
			case ElementKind.Box:
			case ElementKind.KeepTogether:
			case ElementKind.Table:
			case ElementKind.Grid:
			case ElementKind.Columns:
			case ElementKind.MultiColumns:
			case ElementKind.Image:
			case ElementKind.AddressWindow:
			case ElementKind.Caption:
			case ElementKind.Shape:
			case ElementKind.Backdrop:
			case ElementKind.Svg:
			case ElementKind.QrCode:
			case ElementKind.QrBill:
			case ElementKind.Barcode:
			case ElementKind.Chart:
			case ElementKind.Markdown:
			case ElementKind.TextField:
			case ElementKind.CheckBox:
			case ElementKind.ComboBox:
			case ElementKind.ListBox:
			case ElementKind.RadioButton:
			case ElementKind.RadioButtons:
			case ElementKind.PushButton:
			case ElementKind.SignatureField:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Built-in kinds answer from the kind alone; a Generic element is nameable only through an id
	/// that CustomNameAttributes marked as implicit.
	/// </summary>
	internal static bool IsNameable(TemplateElementDefinition definition)
	{
		if (IsNameable(definition.Kind))
		{
			return true;
		}
		// An id written into the custom element's own declaration has Implicit unset, so such a
		// Generic element is not nameable here; a missing id attribute also fails the pattern.
		return definition.Kind == ElementKind.Generic && definition.Attribute("id") is { Implicit: true };
	}

	/// <summary>
	/// Runs lazily as an iterator, so declared is read only when the result is enumerated, not when
	/// the method is called.
	/// </summary>
	internal static IEnumerable<TemplateAttributeDefinition> CustomNameAttributes(IReadOnlyCollection<TemplateAttributeDefinition> declared)
	{
		// A declared id means the element names itself, so neither the implicit id nor the
		// transform attributes are added, even those it does not declare.
		if (declared.Any(a => a.Name == "id"))
		{
			yield break;
		}

		// The with expression copies the fresh definition from IdAttribute, so setting Implicit
		// never touches a shared instance.
		yield return IdAttribute() with { Implicit = true };
		// Each transform attribute is skipped if declared by that name, so a declared
		// transform-origin keeps its own definition while transform is still added.
		foreach (var attribute in TransformAttributes())
		{
			if (!declared.Any(a => a.Name == attribute.Name))
			{
				yield return attribute with { Implicit = true };
			}
		}
	}

	/// <summary>
	/// Returns a new definition on every call; it is shared by WithCssAttributes and
	/// CustomNameAttributes.
	/// </summary>
	private static TemplateAttributeDefinition IdAttribute()
	{
		return A("id", TemplateAttributeKind.Name, "Names the element: CSS id selectors such as #total, <connect>, the relative-to attribute of <place> and fields such as {ref('id')} and {page-of('id')} refer to it. Takes bindings, such as row-{loop.index}, so that the items of a loop get ids of their own; CSS id selectors then match the value of each item.");
	}

	/// <summary>
	/// Both entries carry parsers from AxtValues, so transform lists and origins are checked when
	/// parsed rather than kept as raw text.
	/// </summary>
	private static TemplateAttributeDefinition[] TransformAttributes()
	{
		return
		[
			A("transform", TemplateAttributeKind.Text, "A CSS transform list, such as 'perspective(600px) rotateY(25deg)' or 'rotate(-45deg)': the element is painted transformed and keeps its place in the layout. Wins over the CSS transform property.", AxtValues.Transform),
			A("transform-origin", TemplateAttributeKind.Text, "The fixed point of the transform, as CSS transform-origin: 'left top', '50% 100%', '20pt 10pt'; the centre by default.", AxtValues.TransformOrigin),
		];
	}

	/// <summary>
	/// Element attributes keep their order and the shared ones follow: block margins first, then
	/// whatever WithCssAttributes appends.
	/// </summary>
	private static TemplateElementDefinition E(string name, string description, ElementKind kind, Ctx contexts, Ctx children, bool text, params TemplateAttributeDefinition[] attributes)
	{
		// The spread builds a new array only for margin-taking kinds; the others pass their
		// attributes array through as is.
		var listing = TakesMargins(kind) ? [.. attributes, .. BlockMarginAttributes()] : attributes;

		return new TemplateElementDefinition(name, description, WithCssAttributes(kind, listing), kind, contexts, children, text);
	}

	/// <summary>
	/// Kinds listed here get margin-left and margin-right as element attributes; List is here
	/// though IsNameable leaves it out.
	/// </summary>
	internal static bool TakesMargins(ElementKind kind)
	{
		switch (kind)
		{
			case ElementKind.Text:
			case ElementKind.Heading:
			case ElementKind.Box:
			case ElementKind.Table:
			case ElementKind.Grid:
			case ElementKind.List:
			case ElementKind.Columns:
			case ElementKind.MultiColumns:
			case ElementKind.Image:
			case ElementKind.Svg:
			case ElementKind.QrCode:
			case ElementKind.Barcode:
			case ElementKind.Chart:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Built with A, so unlike the margin entries in StyleAttributes these lack the Bindable =
	/// false that Fixed sets.
	/// </summary>
	private static TemplateAttributeDefinition[] BlockMarginAttributes()
	{
		return
		[
			A("margin-left", TemplateAttributeKind.Length, "Left indent of the block: it keeps this far from the left edge of its column and gets narrower. Negative pulls it out, up to the edge of the column; em is of its font size, % of the column width. Nested margins add up. Wins over the margin of its classes and CSS.", v => AxtValues.RelativeLength(v)),
			A("margin-right", TemplateAttributeKind.Length, "Right indent of the block, like margin-left on the right.", v => AxtValues.RelativeLength(v)),
		];
	}

	/// <summary>
	/// Appends in a fixed order: the given attributes, id, style when a class attribute is present,
	/// then transform, transform-origin, layer, link-to, link-href and link-description for
	/// nameable kinds other than Space.
	/// </summary>
	private static TemplateAttributeDefinition[] WithCssAttributes(ElementKind kind, TemplateAttributeDefinition[] attributes)
	{
		switch (kind)
		{
			// These kinds are returned unchanged: they get no id, style, transform or link
			// attributes at all.
			case ElementKind.Fragment:
			case ElementKind.Styles:
			case ElementKind.Base:
			case ElementKind.Class:
			case ElementKind.Br:
			case ElementKind.Running:
			case ElementKind.For:
			case ElementKind.If:
			case ElementKind.Else:
			case ElementKind.ElseIf:
			case ElementKind.Switch:
			case ElementKind.Case:
			case ElementKind.Default:
			case ElementKind.GenderSwitch:
			case ElementKind.When:
			case ElementKind.Otherwise:
			case ElementKind.Include:
			case ElementKind.Connect:
			case ElementKind.Style:
			case ElementKind.Link:
			case ElementKind.Numbering:
			case ElementKind.NumberingLevel:
			case ElementKind.NumberingAppendix:
			case ElementKind.NumberingCaption:
			case ElementKind.Tally:
			case ElementKind.Meta:
			case ElementKind.LayerDeclaration:
			case ElementKind.Attachment:
			case ElementKind.Slot:
			case ElementKind.Define:
			case ElementKind.Component:
			case ElementKind.BarcodeAi:
			case ElementKind.BarcodeDi:
			case ElementKind.ChartTheme:
				return attributes;
		}

		// Every remaining kind gets an id, whether or not IsNameable holds for it.
		var id = IdAttribute();
		// style comes only with class, and a Chart never gets it even with a class; the two sizes
		// here must agree with the branch below. For example, three attributes including class on
		// a non-Chart give a result of five: the three, then id, then style.
		var result = !attributes.Any(a => a.Name == "class") || kind == ElementKind.Chart
			? new TemplateAttributeDefinition[attributes.Length + 1]
			: new TemplateAttributeDefinition[attributes.Length + 2];
		if (!attributes.Any(a => a.Name == "class") || kind == ElementKind.Chart)
		{
			attributes.CopyTo(result, 0);
			result[attributes.Length] = id;
		}
		else
		{
			attributes.CopyTo(result, 0);
			result[attributes.Length] = id;
			result[attributes.Length + 1] = Fixed("style", TemplateAttributeKind.Text, "CSS declarations for this element, such as 'color: red; font-weight: bold'; they win over every style sheet rule that is not !important.");
		}
		// Space, and kinds such as List that are not nameable, stop here with id and perhaps style
		// only.
		if (!IsNameable(kind) || kind == ElementKind.Space)
		{
			return result;
		}

		// TransformAttributes builds new definitions here, separate from those
		// CustomNameAttributes yields.
		var transform = TransformAttributes();
		// The 4 counts layer and the three link attributes. A Text with three attributes including
		// class becomes five with its margins, seven with id and style, and thirteen here.
		var withNaming = new TemplateAttributeDefinition[result.Length + transform.Length + 4];
		result.CopyTo(withNaming, 0);
		transform.CopyTo(withNaming, result.Length);
		var next = result.Length + transform.Length;
		withNaming[next] = A("layer", TemplateAttributeKind.Text, "The named content layer the element is on, such as Furniture: readers switch it on and off in the layers panel of the viewer. Switched off, the element does not show on screen or on paper.");
		// Invariant is set on link-to and link-href but not on link-description, which instead
		// sets Fields so it can hold fields such as {page-of('x')}.
		withNaming[next + 1] = A("link-to", TemplateAttributeKind.Text, "Makes the whole element a link to another element of the document, by its id, such as the page of a month in a calendar.") with { Invariant = true };
		withNaming[next + 2] = A("link-href", TemplateAttributeKind.Text, "Makes the whole element a link to a web, mail or phone address, or a relative one.") with { Invariant = true };
		withNaming[next + 3] = A("link-description", TemplateAttributeKind.Text, "What the link of link-to or link-href does, for assistive technology; the alternate text of the element, or the target, by default. Takes fields, such as {page-of('x')}.") with { Fields = true };
		return withNaming;
	}

	private static TemplateAttributeDefinition A(string name, TemplateAttributeKind kind, string description)
	{
		return new TemplateAttributeDefinition(name, kind, description);
	}

	/// <summary>
	/// Like the overload above, but also sets the parser that turns the attribute's text into its
	/// value.
	/// </summary>
	private static TemplateAttributeDefinition A(string name, TemplateAttributeKind kind, string description, Func<string, object> parser)
	{
		return new TemplateAttributeDefinition(name, kind, description) { Parser = parser };
	}

	// An attribute that takes no bindings.
	private static TemplateAttributeDefinition Fixed(string name, TemplateAttributeKind kind, string description)
	{
		return new TemplateAttributeDefinition(name, kind, description) { Bindable = false };
	}

	// A length that scales with the font size around it; a bare one is points.
	private static TemplateAttributeDefinition R(string name, string description)
	{
		// Same as a Length built with A and a RelativeLength parser, as in BlockMarginAttributes.
		return new TemplateAttributeDefinition(name, TemplateAttributeKind.Length, description) { Parser = v => AxtValues.RelativeLength(v) };
	}

	// An attribute that takes a fixed set of words.
	private static TemplateAttributeDefinition Choice(string name, string description, string[] values, Func<string, object> parser)
	{
		// values lists the accepted words and parser turns the chosen word into its value.
		return new TemplateAttributeDefinition(name, TemplateAttributeKind.Choice, description) { Values = values, Parser = parser };
	}

	// A point an element is anchored to: a named one, a baseline with an
	// offset, or at(x, y).
	private static TemplateAttributeDefinition Point(string name, string description)
	{
		// Besides the named points in AnchorPointValues, Pattern accepts forms such as
		// 'first-baseline -2.5', with one or more spaces before the signed number, and 'at(10,
		// 20)' or 'at( 10 20 )', with a space or comma between the two signed numbers.
		return new TemplateAttributeDefinition(name, TemplateAttributeKind.Choice, description)
		{
			Values = AxtValues.AnchorPointValues,
			Pattern = "(first-baseline|last-baseline) +-?[0-9]+(\\.[0-9]+)?|at\\( *-?[0-9]+(\\.[0-9]+)? *[ ,] *-?[0-9]+(\\.[0-9]+)? *\\)",
			Parser = v => AxtValues.AnchorPoint(v),
		};
	}

	/// <summary>
	/// Its kind is Classes, not Text, so the value is read as space-separated class names.
	/// </summary>
	private static TemplateAttributeDefinition Classes()
	{
		return new TemplateAttributeDefinition("class", TemplateAttributeKind.Classes, "Style classes, separated by spaces.");
	}

	/// <summary>
	/// Every entry is built unbindable, either through Fixed or with a later Bindable = false on
	/// Choice. The line-height parser first reads a bare number with the invariant culture after
	/// trimming: '1.4' becomes a Length of 1.4, while '14pt', '140%' or '1,4' fail that parse and
	/// go to RelativeLength.
	/// </summary>
	public static IReadOnlyList<TemplateAttributeDefinition> StyleAttributes { get; } =
		[
			Fixed("font", TemplateAttributeKind.Text, "Font family: Helvetica, Times or Courier (also sans-serif, serif, monospace), a family registered with TemplateOptions.Fonts, or a list of them separated by commas. Other families fall back to Helvetica with a warning."),
			Fixed("size", TemplateAttributeKind.Length, "Font size; a bare number is points. 1.2em and 120% are 1.2 times the size of the text around it.") with { Parser = v => AxtValues.RelativeLength(v) },
			Choice("weight", "Font weight; 600 and more is bold.", AxtValues.WeightValues, v => AxtValues.Weight(v)) with { Bindable = false },
			Choice("style", "Font style.", AxtValues.FontStyleValues, v => AxtValues.FontStyle(v)) with { Bindable = false },
			Fixed("bold", TemplateAttributeKind.Boolean, "Bold text."),
			Fixed("italic", TemplateAttributeKind.Boolean, "Italic text."),
			Fixed("color", TemplateAttributeKind.Color, "Text colour."),
			Fixed("line-height", TemplateAttributeKind.Number, "Line height as a multiple of the font size, such as 1.4; 1.4em and 140% are the same, and a length such as 14pt is the distance itself.") with { Parser = v => double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? (Garrarix.Pdf.Layout.Length)n : AxtValues.RelativeLength(v) },
			Choice("align", "Paragraph alignment.", AxtValues.AlignValues, v => AxtValues.Align(v)) with { Bindable = false },
			Fixed("underline", TemplateAttributeKind.Boolean, "Underlined text."),
			Fixed("strike", TemplateAttributeKind.Boolean, "Struck-through text."),
			Fixed("highlight", TemplateAttributeKind.Color, "A colour painted behind the text, like a highlighter: one rectangle per line part, from the ascender to the descender. On a box it highlights the text inside."),
			Fixed("hyphenate", TemplateAttributeKind.Boolean, "Hyphenate words at line ends, in the language of the text."),
			Fixed("lang", TemplateAttributeKind.Text, "Language of the text (BCP 47), for hyphenation and the document language."),
			Choice("direction", "Text direction.", AxtValues.DirectionValues, v => AxtValues.Direction(v)) with { Bindable = false },
			Choice("writing-mode", "Lines across the page (horizontal-tb) or vertical columns from top to bottom, the first on the right (vertical-rl) or on the left (vertical-lr).", AxtValues.WritingModeValues, v => AxtValues.WritingMode(v)) with { Bindable = false },
			Choice("text-orientation", "In vertical text: mixed sets horizontal scripts sideways and ideographs upright, upright sets every character upright, sideways turns the whole text.", AxtValues.TextOrientationValues, v => AxtValues.TextOrientation(v)) with { Bindable = false },
			Fixed("combine-upright", TemplateAttributeKind.Boolean, "In vertical text: set the text, such as a two-digit number, upright across the column in the space of one character (tate-chu-yoko)."),
			Fixed("combine-digits", TemplateAttributeKind.Number, "In vertical text: set every run of up to this many digits (2 to 4) upright across the column in the space of one character, like CSS text-combine-upright: digits."),
			Fixed("space-before", TemplateAttributeKind.Length, "Space above the element; em is of its font size, % of the width it has.") with { Parser = v => AxtValues.RelativeLength(v) },
			Fixed("space-after", TemplateAttributeKind.Length, "Space below the element; em is of its font size, % of the width it has.") with { Parser = v => AxtValues.RelativeLength(v) },
			Fixed("text-indent", TemplateAttributeKind.Length, "Indent of the first line of a paragraph; negative for a hanging indent; em is of the paragraph's font size, % of its width. Paragraphs after a heading, at the start of a column or story and with a drop cap stay flush unless text-indent-first is true.") with { Parser = v => AxtValues.RelativeLength(v) },
			Fixed("text-indent-first", TemplateAttributeKind.Boolean, "With text-indent: indent the paragraphs after a heading, at the start of a column or story and with a drop cap too."),
			Fixed("padding", TemplateAttributeKind.Length, "Padding inside a box or cell; em is of its font size, % of the width it has.") with { Parser = v => AxtValues.RelativeLength(v) },
			Fixed("padding-top", TemplateAttributeKind.Length, "Padding above the content of a box or cell; it wins over padding there.") with { Parser = v => AxtValues.RelativeLength(v) },
			Fixed("padding-right", TemplateAttributeKind.Length, "Padding right of the content of a box or cell; it wins over padding there.") with { Parser = v => AxtValues.RelativeLength(v) },
			Fixed("padding-bottom", TemplateAttributeKind.Length, "Padding below the content of a box or cell; it wins over padding there.") with { Parser = v => AxtValues.RelativeLength(v) },
			Fixed("padding-left", TemplateAttributeKind.Length, "Padding left of the content of a box or cell; it wins over padding there.") with { Parser = v => AxtValues.RelativeLength(v) },
			Fixed("margin-left", TemplateAttributeKind.Length, "Left indent of a paragraph, heading or box: the block keeps this far from the left edge of its column. Negative pulls it out, up to the edge of the column; em is of its font size, % of the column width. Nested margins add up.") with { Parser = v => AxtValues.RelativeLength(v) },
			Fixed("margin-right", TemplateAttributeKind.Length, "Right indent of a paragraph, heading or box, like margin-left on the right.") with { Parser = v => AxtValues.RelativeLength(v) },
			Fixed("min-height", TemplateAttributeKind.Length, "The least height of a table or grid cell, padding included; taller content still grows its row. em is of the cell's font size; a percentage is refused. Other elements ignore it.") with { Parser = v => AxtValues.MinHeight(v) },
			Fixed("fill", TemplateAttributeKind.Color, "Background colour of a box or cell."),
			Fixed("stroke", TemplateAttributeKind.Text, "Border: a colour, or a width and a colour such as '0.5pt #cccccc'.") with { Invariant = true },
			Fixed("stroke-width", TemplateAttributeKind.Length, "Border width."),
			Fixed("radius", TemplateAttributeKind.Length, "Corner radius of a box."),
			Fixed("orphans", TemplateAttributeKind.Number, "Fewest lines of a paragraph left at the bottom of a page or column; 2 by default."),
			Fixed("widows", TemplateAttributeKind.Number, "Fewest lines of a paragraph carried to the top of the next page or column; 2 by default."),
			Fixed("keep-with-next", TemplateAttributeKind.Boolean, "Keep a paragraph or heading on the same page or column as the start of the block after it; headings do by default."),
			Fixed("letter-spacing", TemplateAttributeKind.Length, "Extra space after every character, such as 0.5pt; negative sets tighter."),
			Fixed("rise", TemplateAttributeKind.Length, "How far the text is raised above the baseline; negative lowers it."),
			Fixed("superscript", TemplateAttributeKind.Boolean, "Set the text as a superscript: 65 % of the size of the text around it, raised by 35 % of that size."),
			Fixed("features", TemplateAttributeKind.Text, "OpenType features such as tnum or smcp, separated by spaces; smcp draws small caps."),
		];

	/// <summary>
	/// Within this file static initializers run in the order written, so StyleAttributes is set
	/// before Build runs.
	/// </summary>
	public static IReadOnlyList<TemplateElementDefinition> All { get; } = Build();
}
