namespace Garrarix.Pdf.Templates;

using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

using System.Collections.Generic;
using System.Linq;

internal sealed partial class Renderer
{
	// The wrap outline of a placing element or floated box: a `shape` keyword or a polygon `outline`
	// (fractions of the box). An outline does not combine with a shape other than polygon.
	private (FloatShape Shape, IReadOnlyList<(double X, double Y)>? Outline) WrapOutline(CElement e,
		Scope s, string prefix = "")
	{
		var outline = Value(e, prefix + "outline", s) as IReadOnlyList<(double X, double Y)>;
		var shape = Value(e, prefix + "shape", s) as FloatShape?;
		if (outline != null && shape is { } named && named != FloatShape.Polygon)
			throw new FormatException($"<{e.Definition.Name}> has {prefix}outline and {prefix}shape=\"{e[prefix + "shape"].Raw.Trim()}\"; " +
				$"an outline is a polygon. Remove {prefix}shape, or {prefix}outline.");
		if (shape == FloatShape.Polygon && outline == null)
			throw new FormatException($"<{e.Definition.Name} {prefix}shape=\"polygon\"> needs {(prefix.Length == 0 ? "an outline" : prefix + "outline")}: " +
				$"its corners as fractions of the box, such as {prefix}outline=\"0 0, 1 0, 0.5 1\".");
		return (outline != null ? FloatShape.Polygon : shape.GetValueOrDefault(), outline);
	}

	// A box floated beside flowing text holds its children at its width; an outline, when given,
	// shapes the wrap of the text around it.
	private void Float(IContent c, CElement e, Scope s)
	{
		var side = (Side)Value(e, "side", s)!;
		var width = Length(e, "width", s).GetValueOrDefault();
		var gap = RelativeLength(e, "gap", s);
		var (shape, outline) = WrapOutline(e, s);
		if (outline != null)
			c.Float(side, width, outline, inner => Blocks(inner, e.Children, s), gap);
		else
			c.Float(side, width, inner => Blocks(inner, e.Children, s), gap, shape);
	}

	// The wrap attributes belong to a place: on any other element they are an error rather than
	// silently ignored.
	private static void NoPlaceWrap(CElement e, string where)
	{
		foreach (var name in new[] { "wrap", "wrap-shape", "wrap-outline", "wrap-gap" })
			if (e.Attributes.ContainsKey(name))
				throw new InvalidOperationException($"'{name}' does not apply {where}: only a <place avoid=\"true\"> " +
					$"on a layer, or in the flow by anchor, position or zone, wraps the text of the flow around it. Remove '{name}'.");
	}

	// A place's wrap makes the flow text on its layer wrap around it; it needs avoid="true".
	private void PlaceWrap(ILayer layer, CElement e, Scope s)
	{
		if (e["wrap"] == null && e["wrap-shape"] == null && e["wrap-outline"] == null)
			return;
		if (Bool(e, "avoid", s) != true)
			throw new InvalidOperationException("wrap on a <place> needs avoid=\"true\": " +
				"the text wraps around content it keeps away from.");
		var (shape, outline) = WrapOutline(e, s, "wrap-");
		layer.Wrap(Value(e, "wrap", s) is TextWrap wrap ? wrap : default, shape, outline);
	}

	// A notice's optional <notice-symbol>, at most one, is passed apart from the notice's other
	// content.
	private void Notice(IContent c, CElement e, Scope s)
	{
		var symbols = e.Children.OfType<CElement>().Where(n => n.Kind == ElementKind.NoticeSymbol).ToList();
		if (symbols.Count > 1)
			throw new InvalidOperationException("A <notice> has one <notice-symbol> at most.");
		var content = e.Children.Where(n => n is not CElement { Kind: ElementKind.NoticeSymbol }).ToList();
		Action<IContent>? symbol = symbols.Count == 0 ? null
			: inner => Blocks(inner, symbols[0].Children, s);
		c.Notice((NoticeLevel)Value(e, "level", s)!, inner => Blocks(inner, content, s),
			Str(e, "signal-word", s), symbol);
	}

	// Each list item becomes a step with at most one <step-picture> child; a step without block
	// content becomes one text run.
	private void Steps(IContent c, CElement e, Scope s)
	{
		var items = Expand(e.Children, s).ToList();
		var (siblings, count) = Siblings(items);
		c.Steps(steps =>
		{
			for (var k = 0; k < items.Count; k++)
			{
				var (node, scope) = items[k];
				if (node is CElement item && item.Kind == ElementKind.ListItem)
				{
					var index = siblings[k];
					Guard(item, () => InCss(item, scope, index, count, () =>
					{
						var pictures = item.Children.OfType<CElement>().Where(n => n.Kind == ElementKind.StepPicture).ToList();
						if (pictures.Count > 1)
							throw new InvalidOperationException("A step has one <step-picture> at most.");
						var content = item.Children.Where(n => n is not CElement { Kind: ElementKind.StepPicture }).ToList();
						Action<IContent>? picture = pictures.Count == 0 ? null
							: inner => Blocks(inner, pictures[0].Children, scope);
						if (item.BlockContent)
							steps.Add(inner => Blocks(inner, content, scope), picture);
						else
							steps.Add(inner => inner.Text(Build(Pieces(item, scope))), picture);
					}));
				}
			}
		}, Int(e, "start", s) ?? 1, Length(e, "picture-width", s));
	}

	// A fold-panel is a page region: it belongs directly on the fixed page being built, and
	// carries its own blocks.
	private void Panel(IContent c, CElement e, Scope s)
	{
		if (c is not IPageBuilder page || !ReferenceEquals(c, _fixedPage))
			throw new InvalidOperationException("<fold-panel> belongs directly on a folded fixed <page>: " +
				"flows, boxes and placed content have no panels.");
		page.Panel(Int(e, "n", s) ?? 1, inner => Blocks(inner, e.Children, s));
	}

	// A custom element is rendered by its factory, which returns an element or a block.
	private void Custom(IContent c, CElement e, Scope s)
	{
		var attributes = new Dictionary<string, object?>(StringComparer.Ordinal);
		foreach (var (name, a) in e.Attributes)
			if (!a.Definition.Implicit)
				attributes[name] = a.Bound is { } bound ? bound.Value(s, a.Pos, a.Definition.FormatsInvariant) : a.Raw;
		// A named fill is one of the element's slots; the unnamed children are its content.
		Dictionary<string, TemplateContent> Slots() => e.Children.OfType<CElement>().Where(n => n.IsFill).Aggregate(
			new Dictionary<string, TemplateContent>(StringComparer.Ordinal), (d, f) =>
			{
				if (f["name"]?.Parsed is string name && name.Length > 0)
					d[name] = Content(f.Children, s);
				return d;
			});
		TemplateElementArgs args;
		if (e.Definition.IsContainer)
			args = new TemplateElementArgs(e.Definition.Name, attributes, string.Empty, _state.Culture, e.Pos.Line, e.Pos.Column,
				Content(e.Children.Where(n => n is not CElement { IsFill: true } fill || fill["name"]?.Parsed is not string { Length: > 0 }).ToList(), s),
				Slots())
			{ MarkupFactory = MarkupOf(e, attributes) };
		else
		{
			// An inline element's child content, flattened to one text.
			var pieces = new List<Piece>();
			Inline(pieces, e.Children.Select(n => (n, s)), null, null);
			Normalize(pieces);
			args = new TemplateElementArgs(e.Definition.Name, attributes, string.Concat(pieces.Select(p => p.Text)), _state.Culture,
				e.Pos.Line, e.Pos.Column, null, null)
			{ MarkupFactory = MarkupOf(e, attributes) };
		}
		switch (e.Definition.Factory(args))
		{
			case IElement element: c.Add(element); break;
			case IBlock block: c.Add(block); break;
			default: throw new InvalidOperationException("The factory of <" + e.Definition.Name + "> returned no element.");
		}
	}

	// The markup a factory returns, rendered in the element's context with its attributes as scope.
	private Func<string, TemplateContent> MarkupOf(CElement e, Dictionary<string, object?> attributes) =>
		source => new TemplateContent(inner => Markup(inner, e, source, attributes));

	// A custom element that returns markup returns template source. Compile it once per distinct
	// source and render it in the element's attribute scope, bounded against template amplification.
	private void Markup(IContent c, CElement e, string source, Dictionary<string, object?> attributes)
	{
		if (string.IsNullOrWhiteSpace(source))
			return;
		if (_markupDepth >= MaxMarkupDepth)
			throw Fail(e.Pos, "AXT0314", $"<{e.Definition.Name}>: markup elements nest more than {MaxMarkupDepth} deep; does the markup use its own element?");
		_state.MarkupCharacters += source.Length;
		if (_state.MarkupCharacters > _state.Options.Limits.MaxExpandedCharacters)
			throw Fail(e.Pos, "AXT0134", $"<{e.Definition.Name}>: the markup that custom elements returned in this render has more " +
				$"than {_state.Options.Limits.MaxExpandedCharacters} characters (TemplateLimits.MaxExpandedCharacters); every use counts.");
		_markup ??= new(StringComparer.Ordinal);
		if (!_markup.TryGetValue(source, out var nodes))
		{
			nodes = CompileMarkup(e, source);
			if (_markupCached + source.Length <= MaxCachedMarkupCharacters)
			{
				_markup[source] = nodes;
				_markupCached += source.Length;
			}
		}
		_markupDepth++;
		try { Blocks(c, nodes, new Scope(_state, attributes)); }
		finally { _markupDepth--; }
	}

	// Parses the markup, wrapped in a document, under the template's limits and compiles it with the
	// template's classes; a problem is reported at the element.
	private List<CNode> CompileMarkup(CElement e, string source)
	{
		var document = "<document xmlns=\"" + "urn:garrarix:pdf:template:1" + "\"><flow>" + source + "</flow></document>";
		var diagnostics = new List<TemplateDiagnostic>();
		var name = "<" + e.Definition.Name + "> markup";
		var tree = XmlTree.Parse(document, name, _state.Options.Limits, diagnostics);
		var compiled = tree != null && !diagnostics.Any(d => d.Severity == TemplateSeverity.Error)
			? Compiler.Compile(tree, _state.Options, new Resources(), diagnostics, document.Length, _template.Classes) : null;
		var errors = diagnostics.Where(d => d.Severity == TemplateSeverity.Error).ToList();
		if (compiled == null || errors.Count > 0)
		{
			// Name the element, and the markup's own reason when there is one to quote.
			var detail = errors.FirstOrDefault()?.Message ?? "the markup is not valid AXT block content.";
			throw Fail(e.Pos, "AXT0314", $"<{e.Definition.Name}> returned markup that does not compile: {detail}");
		}
		// A complete document compiles to its <flow>; the flow's matter is the element's matter.
		return compiled.Root.Children.OfType<CElement>().First(n => n.Kind == ElementKind.Flow).Children;
	}

	// Child nodes as content; whitespace between tags alone is no content.
	private TemplateContent Content(IReadOnlyList<CNode> nodes, Scope s)
	{
		if (!nodes.Any(n => n is CElement || (n is CText t && !t.IsWhitespace)))
			return TemplateContent.Empty;
		return new TemplateContent(inner => Blocks(inner, nodes, s));
	}

	// A table: columns, lines, padding and gaps, then its head, foot, carried-forward,
	// brought-forward and body rows.
	private void Table(ITable t, CElement e, Scope s)
	{
		// The columns attribute, else the CSS frame's grid columns.
		var f = FrameOf(e);
		if ((Str(e, "columns", s) ?? f?.GridColumns) is { } columns)
			t.Columns(columns);
		if (Color(e, "zebra", s) is { } zebra)
			t.Zebra(zebra);
		// lines="" sets the table's lines; head-lines, body-lines and foot-lines set each section's.
		if (Value(e, "lines", s) is TableLines lines)
			t.Lines(lines, Color(e, "line-color", s), Length(e, "line-width", s));
		if (Value(e, "head-lines", s) is TableLines || Value(e, "body-lines", s) is TableLines || Value(e, "foot-lines", s) is TableLines)
			t.Lines(Value(e, "head-lines", s) as TableLines?, Value(e, "body-lines", s) as TableLines?,
				Value(e, "foot-lines", s) as TableLines?, Color(e, "line-color", s), Length(e, "line-width", s));
		if (Value(e, "padding", s) is ValueTuple<Length, Length> padding)
			t.Padding(padding.Item1, padding.Item2);
		else if (f?.CellPadding is { } cell)
			t.Padding((Length)cell.Item1, (Length)cell.Item2);
		if (Value(e, "gap", s) is ValueTuple<Length, Length> gap)
			t.Gap(gap.Item1, gap.Item2);
		else if (f != null && (f.ColumnGap != null || f.RowGap != null))
			t.Gap((Length)f.ColumnGap.GetValueOrDefault(), (Length)f.RowGap.GetValueOrDefault());
		if (Bool(e, "repeat-head", s) is { } repeatHead)
			t.RepeatHead(repeatHead);
		if (Bool(e, "keep-rows-together", s) is { } keepRows)
			t.KeepRowsTogether(keepRows);
		if (Int(e, "row-headers", s) is { } rowHeaders)
			t.RowHeaders(rowHeaders);
		// Each part renders with the table's classes.
		var tableClasses = Classes(e, s);
		if (t is TableBuilder builder) builder.Spec.Classes = tableClasses;
		var rows = Expand(e.Children, s).ToList();
		var running = Running(t, rows);
		var (siblings, count) = Siblings(rows);
		for (var i = 0; i < rows.Count; i++)
		{
			var (node, rowScope) = rows[i];
			if (node is CElement row && row.Kind != ElementKind.Running)
			{
				var index = siblings[i];
				Guard(row, () => InCss(row, rowScope, index, count, () =>
				{
					var frame = _css?.Top;
					if (frame?.Hidden == true)
						return;
					switch (row.Kind)
					{
						case ElementKind.Head: t.Head(r => RowMinHeight(RowCells(r, row, rowScope, frame?.Fill, tableClasses), row, rowScope, frame)); break;
						case ElementKind.Foot: t.Foot(r => RowMinHeight(RowCells(r, row, rowScope, frame?.Fill, tableClasses), row, rowScope, frame)); break;
						case ElementKind.CarriedForward: t.CarriedForward(r => RowMinHeight(RowCells(r, row, rowScope, frame?.Fill, tableClasses), row, rowScope, frame)); break;
						case ElementKind.BroughtForward: t.BroughtForward(r => RowMinHeight(RowCells(r, row, rowScope, frame?.Fill, tableClasses), row, rowScope, frame)); break;
						case ElementKind.TableRow:
							var keepTogether = Bool(row, "keep-together", rowScope) ?? (frame?.AvoidBreak == true ? true : null);
							var fill = Color(row, "fill", rowScope) ?? frame?.Fill;
							var keepWithNext = Bool(row, "keep-with-next", rowScope) == true;
							if (running != null && t is TableBuilder cssTable)
								// A table with running lines passes each row's running amounts.
								cssTable.Row(r => RowMinHeight(RowCells(r, row, rowScope, null, tableClasses), row, rowScope, frame),
									keepTogether, fill, keepWithNext, RunningAmounts(running, rowScope));
							else
								t.Row(r => RowMinHeight(RowCells(r, row, rowScope, null, tableClasses), row, rowScope, frame),
									keepTogether, fill, keepWithNext);
							break;
					}
				}));
			}
		}
	}
}
