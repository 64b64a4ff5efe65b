using System.Collections;
using System.Xml;

using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Charts;
using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Templates.Css;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Files;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Svg;

namespace Garrarix.Pdf.Templates;

/// <summary>First pass over a parsed template: it checks the elements and attributes against
/// the vocabulary, resolves includes, components, styles, images and files, and collects
/// every problem in one pass. A document with no errors compiles to a
/// <see cref="CompiledTemplate"/>.</summary>
internal sealed class Compiler
{
	private const string XmlNamespace = "http://www.w3.org/XML/1998/namespace";

	internal const int MaxBasedOnChain = 32;
	internal const int MaxInheritedDeclarations = 100000;

	public static CompiledTemplate? Compile(XElement root, TemplateOptions options,
		Resources resources, List<TemplateDiagnostic> diagnostics, long sourceLength,
		IEnumerable<string>? knownClasses = null)
	{
		var compiler = new Compiler(options, resources, diagnostics, sourceLength);
		compiler._classes.UnionWith(knownClasses ?? []);
		return compiler.CompileRoot(root);
	}

	// The built-in classes: the headings, strong and em, and the table header and cell,
	// which every document has without a rule.
	private static readonly HashSet<string> BuiltInClasses = ["h1", "h2", "h3", "h4", "h5", "h6", "strong", "em", "th", "td"];

	// The attributes that name a <master>.
	private static readonly string[] MasterAttributes =
		["master", "master-first", "master-last", "master-left", "master-right"];

	// The properties that place a box against an anchor: only a place carries the drawing
	// position, so a rule anywhere else setting one would be silent.
	private static readonly string[] PlaceOnlyAnchorKeys =
		["position-anchor", "top", "bottom", "left", "right", "position-area"];

	/// <summary>The element's <paramref name="name"/> attribute, trimmed, when it is literal
	/// text; <paramref name="fallback"/> when it is absent, and null when it is bound.</summary>
	internal static string? LiteralText(CElement element, string name, string? fallback)
	{
		CAttr? a = element[name];
		string? b;
		if (a is { Bound: null, Expr: null } && a.Parsed is string s ) b = s.Trim(); else b = a is not null ? null : fallback;
		return b;
	}

	/// <summary>The <c>ai</c> and <c>di</c> elements of nodes, at any depth below them: an
	/// <c>if</c> around them keeps them the barcode's data.</summary>
	internal static IEnumerable<CElement> BarcodeInputs(IEnumerable<CNode> nodes)
	{
		foreach (var e in nodes.OfType<CElement>())
		{
			switch (e.Kind)
			{
				case ElementKind.BarcodeAi or ElementKind.BarcodeDi:
					yield return e;
					break;
				default:
					foreach (var c in BarcodeInputs(e.Children))
						yield return c;
					break;
			}
		}
	}

	private readonly TemplateOptions _options;
	private readonly IReadOnlyDictionary<string, TemplateFilter> _filters;
	private readonly Resources _resources;
	private readonly List<TemplateDiagnostic> _diagnostics;
	private CompiledCss? _css;

	private readonly HashSet<string> _classes = new(BuiltInClasses, StringComparer.Ordinal);
	private readonly HashSet<string> _masters = new(StringComparer.Ordinal);

	// The non-zero side margins of each class in <styles>: whether they apply depends on
	// the element that uses the class.
	private readonly Dictionary<string, List<(string Name, SourcePos Pos)>> _classSideMargins = new(StringComparer.Ordinal);

	// The templates being included, innermost last, for the cycle and depth checks.
	private readonly Stack<string> _includeChain = [];

	// The reusable components of the template, by element name.
	private readonly Dictionary<string, Component> _components = new(StringComparer.Ordinal);

	private readonly Stack<SlotFill> _fills = [];

	// The element records on the way down, innermost last: a barcode learns the printer of
	// its page (and, without one, of its document), whatever the element nesting between
	// them is.
	private readonly Stack<CElement> _printerHosts = [];

	// The named chart themes defined in the document, and the document's own theme.
	private readonly Dictionary<string, ChartTheme> _chartThemes = new(StringComparer.Ordinal);
	private ChartTheme? _documentChartTheme;

	// The characters of the template with its includes, components and slot contents
	// expanded: an expansion past the limit stops every walk for good.
	private long _expandedCharacters;
	private bool _expansionExceeded;
	private CssPictures? _pictures;

	// Whether any picture of the template is bound to the data, which keeps the renderer
	// standing by for introduced resources.
	private bool _boundPictures;

	// Whether any element carries an inline style attribute, which keeps a stylesheet
	// attached for declarations introduced after the template loads.
	private bool _inlineStyles;

	private Compiler(TemplateOptions options, Resources resources,
		List<TemplateDiagnostic> diagnostics, long sourceLength)
	{
		_expandedCharacters = sourceLength;
		_options = options;
		_resources = resources;
		_diagnostics = diagnostics;
		// The built-in filters first, so a registered filter of the same name replaces the
		// built-in one: the registration wins.
		var filters = new Dictionary<string, TemplateFilter>(BuiltInFilters.All, StringComparer.Ordinal);
		foreach (var (name, filter) in options.Filters)
			filters[name] = filter;
		_filters = filters;
	}

	private CompiledTemplate? CompileRoot(XElement root)
	{
		if (!CheckNamespace(root)) return null;
		if (root.Name != "document")
		{
			Error(root.Pos, "AXT0100", root.Name == "fragment"
				? "A template whose root is <fragment> can only be included into another template with <include src=\"…\"/>."
				: $"The root element of a template is <document>, not <{root.Name}>.");
			return null;
		}

		// Components in the root and in fragments included at document level, before the
		// tree: a component is used above its definition like a class.
		CollectComponents(root, [], depth: 0);

		// The stylesheet before the tree, so an element can match it while compiling.
		_css = CompileCss(root);
		var styles = CompileStyles(root);

		// The master names before the tree, so references to them can be checked: the
		// <master> elements and the names of the CSS @page rules.
		foreach (var master in root.Children.OfType<XElement>().Where(e => e.Name == "master"))
		{
			var name = master.Attribute("name")?.Value.Trim() ?? string.Empty;
			if (!_masters.Add(name))
				Error(master.Pos, "AXT0111", name.Length == 0
					? "There is more than one default <master> (one without a name). Name the others: <master name=\"letter\">."
					: $"There is more than one <master name=\"{name}\">.");
		}
		foreach (var name in _css?.Pages.Keys ?? [])
			_masters.Add(name);

		var tree = Element(root, Ctx.Root, Ctx.Root, 0);
		if (tree is null) return null;

		// The data binding: the model name with its first letter in lower case.
		string? model = null;
		if (tree["model"]?.Parsed is string modelName && modelName.Length > 0)
		{
			char first = char.ToLowerInvariant(modelName[0]);
			model = first + modelName[1..];
		}

		// The stylesheet checks that need the whole tree.
		CheckAnchorPositioning(tree);

		// The conformance, print and e-invoice targets the root declares.
		var outputs = CompileOutput(tree);

		// The stylesheet registers after the style classes.
		var css = _css;
		if (css is { IsEmpty: false })
		{
			var queued = styles;
			styles = s =>
			{
				queued?.Invoke(s);
				css.Register(s);
			};
		}

		if (_inlineStyles)
			css = (css ?? CompiledCss.Empty).WithInlineStyles();

		var template = new CompiledTemplate(
				tree, styles, model, _classes, css)
			{
				Components = [.. _components.Values.Select(c => c.Definition)],
				Conformance = outputs.Level,
				Accessibility = outputs.Part,
				Print = outputs.Print,
				VariableData = outputs.VariableData,
				EInvoice = outputs.Profile,
				EInvoiceDefinition = outputs.Definition,
				EInvoiceFromData = outputs.FromData,
				HasBoundPictures = _boundPictures,
				ChartTheme = _documentChartTheme,
				ChartThemes = _chartThemes,
			};
		return template;
	}

	/// <summary>The document's conformance declaration, read from the conformance and
	/// e-invoice attributes of the root: a PDF/A level, a PDF/UA part, a print target (PDF/X
	/// or PDF/VT) and an e-invoice profile (ZUGFeRD, Factur-X or XRechnung), and the
	/// diagnostics for what cannot be declared together.</summary>
	private OutputTargets CompileOutput(CElement root)
	{
		PdfAConformance? level = null;
		PdfUaConformance? part = null;
		PdfXConformance? print = null;
		PdfVtConformance? variable = null;
		var conformance = root["conformance"];
		if (conformance is not null)
			ParseTargets(conformance, ref level, ref part, ref print, ref variable);

		// The e-invoice profile: ZUGFeRD, Factur-X and XRechnung in PDF are PDF/A-3 files.
		EInvoiceProfile? profile = null;
		EInvoiceProfileDefinition? definition = null;
		var profileData = EInvoiceDataProfile.None;
		if (root["einvoice"] is { } invoice)
		{
			var registry = _options.EInvoiceProfiles ?? EInvoiceProfileRegistry.Default;
			profileData = DataProfile(invoice.Raw);
			var named = EInvoiceProfile.Minimum;
			if (profileData == EInvoiceDataProfile.None &&
				!TryResolveEInvoice(invoice.Raw, registry, out named, out definition))
			{
				if (definition is null)
					Error(invoice.Pos, "AXT0116",
						$"einvoice=\"{invoice.Raw}\" is not an e-invoice profile. Use zugferd: or factur-x: with minimum, basic-wl, basic, en16931 or extended, xrechnung, or the identifier of a profile with a PDF form in the profile registry: {PdfFormProfileIds(registry)}. data or auto take the profile from the invoice data.");
				else
				{
					Error(invoice.Pos, "AXT0116",
						$"einvoice=\"{invoice.Raw}\" names the profile '{definition.Id}', which has no PDF form with CII XML, so it cannot be attached to a PDF. Write its XML with EInvoiceXml.Write instead.");
					definition = null;
				}
			}
			else
			{
				profile = profileData != EInvoiceDataProfile.None ? null : named;
				if (print is not null)
					Error(conformance!.Pos, "AXT0119",
						$"einvoice=\"{invoice.Raw}\" cannot be combined with {print.Name}: Factur-X, ZUGFeRD and XRechnung define the invoice file as a PDF/A-3 file for exchange, and {print.Name} is a file for print production. Render the print file from a template without einvoice.");
				else if (level is null)
				{
					// Without a PDF/A level the invoice is a PDF/A-3b file.
					if (conformance is null || part is not null)
						level = PdfA.A3b;
				}
				else if (level.Part != 3)
					Error(conformance!.Pos, "AXT0117",
						$"einvoice=\"{invoice.Raw}\" needs a PDF/A-3 level: ZUGFeRD, Factur-X and XRechnung in PDF are PDF/A-3 files, and {level.Name} is not. Use conformance=\"PDF/A-3b\".");
			}
		}

		SourcePos at = (conformance ?? root["einvoice"])?.Pos ?? root.Pos;
		if (part is { Part: 2 } && level is { Part: < 4 })
			Error(at, "AXT0119",
				$"{part.Name} cannot be combined with {level.Name}: {part.Name} is based on PDF 2.0 (ISO 14289-2, 5), and {level.Name} on PDF {(level.Part == 1 ? "1.4" : "1.7")}. Use PDF/A-4 with PDF/UA-2, or PDF/UA-1 with PDF/A-2 or PDF/A-3.");
		if (print is not null && part is { Part: 2 })
			Error(at, "AXT0119", $"{print.Name} cannot be combined with {part.Name}: {print.Name} files are PDF 1.6 files (ISO 15930-7, 6.1), and {part.Name} is based on PDF 2.0 (ISO 14289-2, 5). Use PDF/UA-1.");

		// A PDF/X file is a PDF 1.6 file that keeps live transparency: PDF/A-4 is PDF 2.0,
		// and PDF/A-1 is PDF 1.4 without transparency.
		if (print is not null && (level is { Part: 1 } or { Part: 4 }))
		{
			string why = level.Part == 4
				? $"{level.Name} is based on PDF 2.0 (ISO 19005-4)"
				: $"{level.Name} is PDF 1.4 without transparency (ISO 19005-1, 6.4), while {print.Name} keeps live transparency";
			Error(at, "AXT0119", $"{print.Name} cannot be combined with {level.Name}: {print.Name} files are PDF 1.6 files (ISO 15930-7, 6.1), and {why}. Use PDF/A-2 or PDF/A-3 with {print.Name}.");
		}

		// A file that embeds fonts but was given none embeds Helvetica, Times and Courier,
		// which carry no embedded program; saving then throws a PdfConformanceException.
		var embeds = string.Join(" and ", new ConformanceStandard?[] { level, part, print }
			.OfType<ConformanceStandard>().Select(s => s.Name));
		// A font resolver or a font replacement mapping in the conversion options gives the
		// fonts too; the PDF/X options count only without a PDF/A level.
		bool fontsGiven = HasFonts
			|| _options.PdfAConversion is { FontResolver: not null } or { FontReplacements.Count: > 0 }
			|| level is null && _options.PdfXConversion is { FontResolver: not null } or { FontReplacements.Count: > 0 };
		if (embeds.Length > 0 && !fontsGiven)
			Warning(at, "AXT0118", $"{embeds} embed every font, but without TemplateOptions.Fonts the text uses Helvetica, Times or Courier, which are not embedded, so saving throws a PdfConformanceException. Register fonts with TemplateOptions.Fonts, or set a FontResolver in TemplateOptions.PdfAConversion.");

		// PDF/X keeps its printing condition as an output intent: a file of print material
		// with no profile breaks the pipeline, so saving would throw.
		if (print is not null
			&& _options.PdfXConversion is not { OutputIntentProfile.IsEmpty: false }
			&& _options.PdfAConversion is not { OutputIntentProfile.IsEmpty: false })
			Warning(at, "AXT0118", $"{print.Name} needs the printing condition as an output intent with a printer profile (ISO 15930-7, 6.4), and the options give none, so saving throws a PdfConformanceException. Set TemplateOptions.PdfXConversion with an OutputIntentProfile, such as the CMYK profile of the press.");
		return new OutputTargets(level, part, print, profile, variable, definition, profileData);
	}

	/// <summary>Reads a conformance value: a PDF/A level, a PDF/UA part, a PDF/X level, a
	/// PDF/VT part, or a list of them separated by whitespace or commas — at most one of
	/// each kind.</summary>
	private void ParseTargets(CAttr attribute, ref PdfAConformance? level,
		ref PdfUaConformance? part, ref PdfXConformance? print, ref PdfVtConformance? variable)
	{
		var names = attribute.Raw.Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
		if (names.Length == 0)
		{
			Error(attribute.Pos, "AXT0115", $"conformance=\"{attribute.Raw}\" names no target. Use a PDF/A level such as PDF/A-3b, a PDF/UA part such as PDF/UA-1, PDF/X-4, PDF/VT-1, or a list of them.");
			return;
		}
		foreach (var name in names)
		{
			var parsed = name.ToLowerInvariant().Contains("ua", StringComparison.Ordinal)
				? PdfUa.TryParse(name, out var ua) ? ua : (ConformanceStandard?)null
				: name.ToLowerInvariant().Contains("vt", StringComparison.Ordinal)
					? PdfVt.TryParse(name, out var vt) ? vt : (ConformanceStandard?)null
					: name.ToLowerInvariant().Contains('x', StringComparison.Ordinal)
						? PdfX.TryParse(name, out var x) ? x : (ConformanceStandard?)null
						: PdfA.TryParse(name, out var a) ? a : (ConformanceStandard?)null;
			switch (parsed)
			{
				case PdfAConformance value when level is null || level == value:
					level = value;
					break;
				case PdfUaConformance value when part is null || part == value:
					part = value;
					break;
				case PdfXConformance value when print is null || print == value:
					print = value;
					break;
				case PdfVtConformance value when (variable is null || variable == value) && (print is null || print == value.Base):
					// pdf/vt names both halves at once, and a second spelling of it matches.
					variable = value;
					print = value.Base;
					break;
				default:
					var selected = parsed is PdfAConformance ? level :
						parsed is PdfUaConformance ? part :
						parsed is PdfVtConformance && variable is not null ? variable : (ConformanceStandard?)print;
					Error(attribute.Pos, "AXT0119",
						$"conformance=\"{attribute.Raw}\" names both {selected!.Name} and {parsed!.Name}; a file meets at most one PDF/A level, one PDF/UA part and one PDF/X level.");
					break;
				case null:
					Error(attribute.Pos, "AXT0115",
						$"conformance=\"{attribute.Raw}\": '{name}' is not a PDF/A level, a PDF/UA part, a PDF/X level or a PDF/VT part. Use one of {string.Join(", ", PdfA.All.Select(l => l.Name))}, {string.Join(", ", PdfUa.All.Select(l => l.Name))}, {string.Join(", ", PdfX.All.Select(l => l.Name))} or {string.Join(", ", PdfVt.All.Select(l => l.Name))}, alone or one of each kind.");
					break;
			}
		}
	}

	/// <summary>What an <c>einvoice</c> value says about the profile's source:
	/// <see cref="EInvoiceDataProfile.None"/> for a profile the author fixed,
	/// <see cref="EInvoiceDataProfile.Required"/> for <c>data</c>, or
	/// <see cref="EInvoiceDataProfile.Optional"/> for <c>auto</c>.</summary>
	internal static EInvoiceDataProfile DataProfile(string text) =>
		text.Trim().ToLowerInvariant() switch
		{
			"data" => EInvoiceDataProfile.Required,
			"auto" => EInvoiceDataProfile.Optional,
			_ => EInvoiceDataProfile.None,
		};

	/// <summary>The registry's PDF form profile ids, for the <c>AXT0116</c> message.</summary>
	internal static string PdfFormProfileIds(EInvoiceProfileRegistry registry) => string.Join(", ",
		registry.Profiles.Where(p => p.HasPdfForm && p.Supports(EInvoiceSyntax.Cii)).Select(p => p.Id));

	/// <summary>An <c>einvoice</c> value as the <see cref="Document.EInvoiceProfile"/> it
	/// names: first as the Factur-X and ZUGFeRD profile (<c>zugferd:en16931</c>), then as an
	/// identifier in the profile registry whose <see cref="EInvoiceProfileDefinition.BaseProfile"/>
	/// is one of them (<c>xrechnung-invoice</c>, <c>pint-jp-invoice</c>). The definition is the
	/// registry profile found, whenever there is one, so a name that is not a form profile can be
	/// distinguished from one that is none.</summary>
	internal static bool TryResolveEInvoice(string text, EInvoiceProfileRegistry registry,
		out EInvoiceProfile profile, out EInvoiceProfileDefinition? definition)
	{
		definition = null;
		return TryParseEInvoice(text, out profile) || TryRegistryProfile(text, registry, out profile, out definition);
	}

	private static bool TryRegistryProfile(string text, EInvoiceProfileRegistry registry,
		out EInvoiceProfile profile, out EInvoiceProfileDefinition? definition)
	{
		profile = EInvoiceProfile.Minimum;
		definition = null;
		if (!registry.TryGet(text.Trim(), out var found)) return false;

		// A registered profile that is not a Cross Industry Invoice can not be attached as a
		// PDF form, so there is no profile to take from here: a UBL one gets its XML file.
		definition = found;
		if (!found.HasPdfForm || !found.Supports(EInvoiceSyntax.Cii) || found.BaseProfile == EInvoiceProfile.Peppol) return false;

		profile = found.BaseProfile;
		return true;
	}

	internal static bool TryParseEInvoice(string text, out EInvoiceProfile profile)
	{
		profile = EInvoiceProfile.Minimum;

		// A bare profile or a "<standard>:<profile>" pair, whose standard must be a known
		// one: a typo is an error rather than something else.
		var value = text.Trim().ToLowerInvariant();
		if (value.IndexOf(':', StringComparison.Ordinal) is var separator and >= 0)
		{
			var standard = value[..separator].Trim();
			if (standard is not ("zugferd" or "factur-x" or "facturx")) return false;
			value = value[(separator + 1)..];
		}

		value = value.Replace("-", string.Empty, StringComparison.Ordinal)
			.Replace("_", string.Empty, StringComparison.Ordinal)
			.Replace(" ", string.Empty, StringComparison.Ordinal);
		EInvoiceProfile? resolved = value switch
		{
			"minimum" => EInvoiceProfile.Minimum,
			"basicwl" => EInvoiceProfile.BasicWL,
			"basic" => EInvoiceProfile.Basic,
			"en16931" or "comfort" => EInvoiceProfile.EN16931,
			"extended" => EInvoiceProfile.Extended,
			"xrechnung" => EInvoiceProfile.XRechnung,
			_ => null,
		};
		if (resolved is null) return false;
		profile = resolved.Value;
		return true;
	}

	private CompiledCss? CompileCss(XElement root)
	{
		var links = root.Children.OfType<XElement>().Where(e => e.Name == "link" && IsTemplateNamespace(e)).ToList();
		var inline = root.Children.OfType<XElement>().Where(e => e.Name == "style" && IsTemplateNamespace(e)).ToList();
		if (links.Count == 0 && inline.Count == 0) return null;

		var compiler = new CssCompiler(href => _resources.Stylesheets.GetValueOrDefault(href), _options.StrictStyles, _options.Limits, _diagnostics, _resources.Refused)
		{
			HasFonts = HasFonts,
			FontFiles = _resources.FontFiles,
			DocumentName = _resources.DocumentName,
			Pictures = CssPictures,
			PictureBase = _resources.DocumentName,
			Failed = _resources.Failed,
			SourceName = _resources.SourceName,
		};
		foreach (var link in links)
			if (link.Attribute("rel")?.Value.Trim() == "stylesheet" && link.Attribute("href") is { } href && href.Value.Trim().Length > 0)
				compiler.AddLinked(href.Value.Trim(), href.ValuePos);
		foreach (var style in inline)
		{
			var body = style.Children.OfType<XText>().ToList();
			if (body.Count > 0)
			{
				// A <style> in an included fragment names the fragment, not its host.
				compiler.DocumentName = body[0].Pos.Template ?? _resources.DocumentName;
				compiler.Add(string.Concat(body.Select(t => t.Text)), body[0].Pos);
			}
		}

		var css = compiler.Compile();
		_classes.UnionWith(css.ClassNames);
		return css;
	}

	/// <summary>The <c>base</c> and <c>class</c> rules of the document's <c>&lt;styles&gt;</c>:
	/// each class takes the declarations of the class it is based on before its own, and the
	/// non-zero side margins of a class are kept for the check of the elements using it.</summary>
	private Action<IStyles>? CompileStyles(XElement root)
	{
		var sheets = root.Children.OfType<XElement>().Where(e => e.Name == "styles").ToList();
		if (sheets.Count == 0) return null;
		if (sheets.Count > 1)
			Error(sheets[1].Pos, "AXT0112", "A document has one <styles> element; put every class into the first one.");
		if (sheets[0].Children.OfType<XElement>().Where(e => e.Name == "numbering").Skip(1).FirstOrDefault() is { } secondNumbering)
			Error(secondNumbering.Pos, "AXT0112", "A document has one <numbering>; put every rule into the first one.");

		var model = new StyleSheetModel();
		var rules = new List<StyleClassRule>();
		foreach (var child in sheets[0].Children.OfType<XElement>())
		{
			if (child.Name is not ("base" or "class")) continue;

			var declarations = new List<StyleDeclaration>();
			var sideMargins = new List<(string Name, SourcePos Pos)>();
			string? name = null;
			XAttr? basedOn = null;
			foreach (var attribute in child.Attributes)
			{
				if (attribute.Namespace.Length > 0) continue;
				if (child.Name == "class" && attribute.Name == "name")
					name = attribute.Value.Trim();
				else if (child.Name == "class" && attribute.Name == "based-on")
					basedOn = attribute;
				else if (BuiltInElements.StyleAttributes.Any(a => a.Name == attribute.Name))
				{
					declarations.Add(new StyleDeclaration(attribute.Name, attribute.Value, attribute.ValuePos));
					if (attribute.Name is "margin-left" or "margin-right" && IsNonZeroLength(attribute.Value))
						sideMargins.Add((attribute.Name, attribute.ValuePos));
				}
			}

			if (child.Name == "base")
				model.Add(StyleSelector.Base, declarations);
			else if (name is { Length: > 0 })
			{
				try
				{
					TemplateAttributeDefinition.CheckClasses(name);
					if (name.Contains(' ', StringComparison.Ordinal))
						throw new FormatException("'" + name + "' is not one class name.");
					rules.Add(new StyleClassRule(name, basedOn, declarations, sideMargins));
					_classes.Add(name);
				}
				catch (FormatException exception)
				{
					Error(child.Attribute("name")!.ValuePos, "AXT0106", exception.Message);
				}
			}
		}

		var inherited = ResolveClassBases(rules);
		for (int i = 0; i < rules.Count; i++)
		{
			var rule = rules[i];
			var (baseDeclarations, baseMargins) = inherited[i];
			model.Add(new StyleSelector(SelectorKind.Class, rule.Name), [.. baseDeclarations, .. rule.Declarations]);
			List<(string Name, SourcePos Pos)> margins = [.. baseMargins, .. rule.SideMargins];
			if (margins.Count > 0)
			{
				if (!_classSideMargins.TryGetValue(rule.Name, out var known))
					_classSideMargins[rule.Name] = known = [];
				known.AddRange(margins);
			}
		}
		return model.Compile(_diagnostics, HasFonts);
	}

	/// <summary>The declarations and side margins each class rule takes from the class it is
	/// based on. Rules of the same name form one class; a cycle of bases, a chain deeper than
	/// <see cref="MaxBasedOnChain"/> and more than <see cref="MaxInheritedDeclarations"/>
	/// inherited declarations are errors, and the rule concerned takes nothing.</summary>
	private (List<StyleDeclaration> Declarations, List<(string Name, SourcePos Pos)> SideMargins)[] ResolveClassBases(List<StyleClassRule> classes)
	{
		var result = new (List<StyleDeclaration> Declarations, List<(string Name, SourcePos Pos)> SideMargins)[classes.Count];
		Array.Fill(result, ([], []));

		// The index of each class name, the rules under each name, and the name of each rule.
		var index = new Dictionary<string, int>(StringComparer.Ordinal);
		var names = new List<string>();
		var rulesOf = new List<List<int>>();
		var nameOf = new int[classes.Count];
		for (int i = 0; i < classes.Count; i++)
		{
			if (!index.TryGetValue(classes[i].Name, out var n))
			{
				index[classes[i].Name] = n = names.Count;
				names.Add(classes[i].Name);
				rulesOf.Add([]);
			}
			rulesOf[n].Add(i);
			nameOf[i] = n;
		}

		var baseOf = new int[classes.Count];
		string? known = null;
		for (int i = 0; i < classes.Count; i++)
		{
			baseOf[i] = -1;
			if (classes[i].BasedOn is not { } basedOn) continue;
			var baseName = basedOn.Value.Trim();
			if (baseName.Length == 0)
				Error(basedOn.ValuePos, "AXT0106", "based-on names no class; give the name of a class in <styles>.");
			else if (index.TryGetValue(baseName, out var b))
				baseOf[i] = b;
			else
			{
				known ??= NameList(names.Order(StringComparer.Ordinal));
				Error(basedOn.ValuePos, "AXT0107", $"based-on names no style class '{baseName}'. Declare it in <styles>: <class name=\"{baseName}\" …/>. Known classes: {known}.");
			}
		}

		// A rule based on a class of its own cycle takes nothing.
		var (component, order) = BasedOnComponents(names.Count, rulesOf, baseOf);
		Dictionary<int, string>? cycles = null;
		for (int i = 0; i < classes.Count; i++)
		{
			if (baseOf[i] < 0 || component[nameOf[i]] != component[baseOf[i]]) continue;
			cycles ??= Enumerable.Range(0, names.Count).GroupBy(k => component[k])
				.ToDictionary(g => g.Key, g => NameList(g.Select(k => names[k])));
			Error(classes[i].BasedOn!.ValuePos, "AXT0110", "The style classes are based on each other in a cycle: " + cycles[component[nameOf[i]]] + ". Remove based-on from one of them.");
			baseOf[i] = -1;
		}

		// The bases come first in the order, so each class finds its base resolved.
		var resolved = new (List<StyleDeclaration> Declarations, List<(string Name, SourcePos Pos)> SideMargins)[names.Count];
		var depth = new int[names.Count];
		int budget = MaxInheritedDeclarations;
		foreach (int n in order)
		{
			var declarations = new List<StyleDeclaration>();
			var margins = new List<(string Name, SourcePos Pos)>();
			depth[n] = 1;
			foreach (int rule in rulesOf[n])
			{
				if (baseOf[rule] >= 0)
				{
					int b = baseOf[rule];
					if (depth[b] + 1 > MaxBasedOnChain)
					{
						Error(classes[rule].BasedOn!.ValuePos, "AXT0003", $"Style classes are based on each other more than {MaxBasedOnChain} levels deep; '{names[n]}' is one level too many. Declare it without based-on.");
						baseOf[rule] = -1;
					}
					else if (!Spend(ref budget, resolved[b].Declarations.Count, classes[rule].BasedOn!))
						baseOf[rule] = -1;
					else
					{
						declarations.AddRange(resolved[b].Declarations);
						margins.AddRange(resolved[b].SideMargins);
						depth[n] = Math.Max(depth[n], depth[b] + 1);
					}
				}
				declarations.AddRange(classes[rule].Declarations);
				margins.AddRange(classes[rule].SideMargins);
			}
			resolved[n] = (declarations, margins);
		}

		for (int i = 0; i < classes.Count; i++)
			if (baseOf[i] >= 0 && Spend(ref budget, resolved[baseOf[i]].Declarations.Count, classes[i].BasedOn!))
				result[i] = resolved[baseOf[i]];
		return result;
	}

	private bool Spend(ref int budget, int count, XAttr attribute)
	{
		if (budget < 0) return false;
		budget -= count;
		if (budget >= 0) return true;
		Error(attribute.ValuePos, "AXT0002", $"The style classes take more than {MaxInheritedDeclarations} declarations from their bases (based-on). Use shorter chains or fewer classes with the same name.");
		return false;
	}

	private static string NameList(IEnumerable<string> names)
	{
		var first = names.Take(11).ToList();
		if (first.Count > 10)
			return string.Join(", ", first.Take(10)) + " and more";
		return string.Join(", ", first);
	}

	/// <summary>The strongly connected components of the based-on graph of the class names,
	/// and the names in the order their components complete: a base before the classes based
	/// on it.</summary>
	private static (int[] Component, List<int> Order) BasedOnComponents(int count, List<List<int>> rulesOf, int[] baseOf)
	{
		var index = new int[count];
		var low = new int[count];
		var component = new int[count];
		var onStack = new bool[count];
		Array.Fill(index, -1);
		var stack = new Stack<int>();
		var work = new Stack<(int Node, int Next)>();
		var order = new List<int>(count);
		int next = 0;
		int components = 0;
		for (int start = 0; start < count; start++)
		{
			if (index[start] >= 0) continue;
			work.Push((start, 0));
			index[start] = low[start] = next++;
			stack.Push(start);
			onStack[start] = true;
			while (work.Count > 0)
			{
				var (node, position) = work.Pop();
				var rules = rulesOf[node];
				bool descended = false;
				while (position < rules.Count)
				{
					int target = baseOf[rules[position++]];
					if (target < 0) continue;
					if (index[target] < 0)
					{
						work.Push((node, position));
						work.Push((target, 0));
						index[target] = low[target] = next++;
						stack.Push(target);
						onStack[target] = true;
						descended = true;
						break;
					}
					if (onStack[target])
						low[node] = Math.Min(low[node], index[target]);
				}
				if (descended) continue;

				if (low[node] == index[node])
				{
					int member;
					do
					{
						member = stack.Pop();
						onStack[member] = false;
						component[member] = components;
						order.Add(member);
					} while (member != node);
					components++;
				}
				if (work.Count > 0)
				{
					int parent = work.Peek().Node;
					low[parent] = Math.Min(low[parent], low[node]);
				}
			}
		}
		return (component, order);
	}

	private static bool IsNonZeroLength(string value)
	{
		try
		{
			return AxtValues.RelativeLength(value).Value != 0;
		}
		catch (FormatException)
		{
			return false;
		}
	}

	private CElement? Element(XElement x, Ctx context, Ctx flow, int depth)
	{
		if (!CheckNamespace(x)) return null;
		if (depth > _options.Limits.MaxDepth)
		{
			Error(x.Pos, "AXT0003", $"Elements are nested more than {_options.Limits.MaxDepth} levels deep, includes counted (TemplateLimits.MaxDepth).");
			return null;
		}

		// Unprefixed names are the vocabulary; any other namespace names an element of a
		// registered element package. Everything below reads the name and the namespace
		// from the source, so the element's content never changes by its prefix.
		var package = IsTemplateNamespace(x) ? string.Empty : x.Namespace;

		// A reusable component shadows an element of the same name in the template namespace.
		if (package.Length == 0 && _components.TryGetValue(x.Name, out var component))
			return UseComponent(x, component, context, flow, depth);

		// Where blocks are allowed, inline elements are too.
		var mask = context == Ctx.Blocks ? (Ctx.Blocks | Ctx.Inline) : context;
		var definition = _options.Elements.Find(x.Name, package, mask);
		if (definition is null)
		{
			var known = package.Length == 0
				? _options.Elements.Elements.Where(e => e.Namespace.Length == 0 && (e.Contexts & mask) != 0).Select(e => e.Name).Concat(_components.Keys)
				: _options.Elements.PackageOf(package)!.Elements.Select(e => e.Name);

			Error(
				x.Pos,
				"AXT0102",
				package.Length != 0
					? $"The element package '{package}' has no element <{x.Name}>. Its elements: {string.Join(", ", _options.Elements.PackageOf(package)!.Elements.Select(e => $"<{e.Name}>"))}."
					: $"There is no element <{x.Name}>. Allowed here: {Allowed(mask)}.",
				RenameElement(x, known));
			return null;
		}
		if ((definition.Contexts & mask) == 0)
		{
			Error(
				x.Pos,
				"AXT0103",
				$"<{x.Name}> is not allowed here. Allowed here: {Allowed(mask)}.");
			return null;
		}

		var element = new CElement(definition, x.Pos);
		Attributes(x, element);
		if (definition.Kind == ElementKind.Slot)
			return Slot(x, element, flow, depth);

		// Everything inside a condition, a loop or a branch is content of the flow around
		// it, and a switch holds its cases in that flow's context too.
		var childContext = definition.Kind is ElementKind.For or ElementKind.If or ElementKind.Else
			or ElementKind.ElseIf or ElementKind.Case or ElementKind.Default or ElementKind.When or ElementKind.Otherwise
			? flow
			: definition.ChildContext;
		var containerContext = definition.Kind is ElementKind.Switch or ElementKind.GenderSwitch
			? flow
			: childContext;
		if (definition.Kind == ElementKind.Fragment)
		{
			// A fragment holds whatever content the flow around it holds.
			childContext = flow;
			containerContext = flow;
		}

		if (definition.Kind == ElementKind.ChartTheme)
		{
			// Directly in the document a theme holds JSON or YAML text and defines a theme.
			if (context == Ctx.Document)
			{
				foreach (var child in x.Children.OfType<XElement>())
					Error(child.Pos, "AXT0103", $"<chart-theme> directly in <document> holds a theme as JSON or YAML text; <{child.Name}> is not allowed inside it.");
				DefineChartTheme(element, string.Concat(x.Children.OfType<XText>().Select(t => t.Text)));
				return element;
			}

			if (element["name"] is { } named)
				Error(named.Pos, "AXT0340", "<chart-theme name> defines a theme only directly in <document>; in a flow, <chart-theme> applies base or src to the charts inside it.");
			Children(x, element, childContext, containerContext, depth);
			element.ChartTheme = ReadChartTheme(element, null);
			return element;
		}

		if (definition.Kind == ElementKind.Style)
		{
			// A style's rules live in its text, checked once before the tree compiles; its
			// children are errors here, and its text is never read as content.
			foreach (var child in x.Children.OfType<XElement>())
				Error(child.Pos, "AXT0103", $"<style> holds CSS text only; <{child.Name}> is not allowed inside it.");
			return element;
		}

		var printerHost = definition.Kind is ElementKind.Document or ElementKind.Page;
		if (printerHost) _printerHosts.Push(element);
		try
		{
			Children(x, element, childContext, containerContext, depth);
		}
		finally
		{
			if (printerHost) _printerHosts.Pop();
		}

		// Whether a cell or list item holds block content.
		if (definition.Kind is ElementKind.Cell or ElementKind.GridCell or ElementKind.ListItem)
		{
			element.BlockContent = HasBlocks(element.Children);
		}

		// Images, SVG drawings and background images resolve their source through the
		// resources the resolver read.
		if (definition.Kind is ElementKind.Image or ElementKind.InlinePicture or ElementKind.Svg
			|| definition.Kind == ElementKind.Background && element["src"] != null)
			LoadImage(element);

		if (definition.Kind == ElementKind.Attachment)
			LoadFile(element);

		// A field element's name parses once here.
		if (definition.Kind == ElementKind.FieldElement)
			ParseFieldName(element);

		// Barcode data and printer fit are checked here, not at render time.
		if (definition.Kind == ElementKind.Barcode)
		{
			CheckBarcodeData(element);
			element.PrinterPage = _printerHosts.FirstOrDefault(h => h.Kind == ElementKind.Page);
			CheckBarcodePrinter(element);
		}

		if (definition.Kind is ElementKind.Document or ElementKind.Page)
		{
			// A printer no bundled profile names throws PrinterError when the host renders,
			// which drops every PDF stream: the failure belongs at the attribute, once.
			if (element["printer"] is { Bound: null, Expr: null } printer
				&& printer.Parsed is string name && !TemplatePrinters.TryFind(_options.Elements, name, out _))
				Error(printer.Pos, "AXT0160", TemplatePrinters.Unknown(name.Trim()));
		}

		if (definition.Kind == ElementKind.GenderSwitch)
			CheckGenderSwitch(element);

		return element;
	}

	/// <summary>Defines a chart theme written directly in the document: by its name, or as
	/// the document's theme when it has none.</summary>
	private void DefineChartTheme(CElement element, string text)
	{
		var theme = ReadChartTheme(element, text);
		if (theme is null) return;
		if (element["name"]?.Parsed is string name && name.Length > 0)
		{
			if (!_chartThemes.TryAdd(name.Trim(), theme))
				Error(element.Pos, "AXT0340", $"The chart theme '{name.Trim()}' is defined twice.");
		}
		else if (_documentChartTheme is not null)
			Error(element.Pos, "AXT0340", "The document has two <chart-theme> without a name; give one a name, or merge them.");
		else
			_documentChartTheme = theme;
		element.ChartTheme = theme;
	}

	private ChartTheme? ReadChartTheme(CElement element, string? text)
	{
		var theme = ChartTheme.Default;
		if (element["base"]?.Parsed is string based && based.Length > 0)
		{
			if (FindChartTheme(based.Trim()) is { } found) theme = found;
			else
			{
				Error(element["base"]!.Pos, "AXT0341",
					$"There is no chart theme '{based.Trim()}'. Use {string.Join(", ", ChartTheme.BuiltIn.Keys)}, or a <chart-theme name> defined above.");
				return null;
			}
		}
		try
		{
			if (element["src"]?.Parsed is string reference && reference.Length > 0)
			{
				var attribute = element["src"]!;
				if (_resources.Refused.TryGetValue(reference, out var refused)) { Error(attribute.Pos, "AXT0123", $"<chart-theme src=\"{Short(reference)}\"> is refused by the resolver: {refused}"); return null; }
				if (_resources.Failed.TryGetValue(reference, out var failed)) { Error(attribute.Pos, "AXT0124", $"<chart-theme src=\"{Short(reference)}\"> could not be read: {failed}"); return null; }
				if (!_resources.Images.TryGetValue(reference, out var file) || file is not { } bytes) { Error(attribute.Pos, "AXT0122", $"{Capitalized(_resources.SourceName)} has no resource '{Short(reference)}'."); return null; }
				if (bytes.Length > 1048576) { Error(attribute.Pos, "AXT0340", $"The chart theme file '{Short(reference)}' is larger than {1048576} bytes."); return null; }
				theme = ChartTheme.Parse(System.Text.Encoding.UTF8.GetString(bytes.Span), theme);
			}
			if (!string.IsNullOrWhiteSpace(text))
				theme = ChartTheme.Parse(Renderer.Dedent(text), theme);
		}
		catch (FormatException exception)
		{
			Error(element.Pos, "AXT0340", $"<chart-theme>: {exception.Message}");
			return null;
		}
		return theme;
	}

	private ChartTheme? FindChartTheme(string name) =>
		_chartThemes.TryGetValue(name, out var theme) ? theme : ChartTheme.BuiltIn.GetValueOrDefault(name);

	/// <summary>Checks the shape of a gender-switch's children: the <c>when</c> branches before
	/// the last otherwise, each with a distinct gender, and the last of which holds the content
	/// for the unspecified, the diverse and a blank gender.</summary>
	private void CheckGenderSwitch(CElement element)
	{
		var children = element.Children.OfType<CElement>().ToList();
		var genders = new HashSet<string>(StringComparer.Ordinal);
		CElement? otherwise = null;
		foreach (var child in children)
		{
			if (child.Kind == ElementKind.Otherwise)
			{
				if (otherwise is not null)
					Error(child.Pos, "AXT0103", "A <gender-switch> has one <otherwise>.");
				otherwise ??= child;
			}
			else if (child.Kind == ElementKind.When)
			{
				if (otherwise is not null)
					Error(child.Pos, "AXT0103", "<otherwise> is the last branch of a <gender-switch>; move this <when> above it.");
				if (child["gender"] is { } gender && gender.Parsed is string label && !genders.Add(label))
					Error(child.Pos, "AXT0106", $"This <gender-switch> already has a <when gender=\"{label}\">.");
			}
		}
		if (otherwise is null)
			Error(element.Pos, "AXT0108", "<gender-switch> needs an <otherwise> with the content for unknown and diverse genders, so no record ends up without text.");
	}

	/// <summary>Warns where a barcode's module width does not fit the dots of its printer:
	/// its own printer-resolution, else the printer of its page, else of its document. A
	/// bound value or a printer of unknown resolution is not judged.</summary>
	private void CheckBarcodePrinter(CElement element)
	{
		var kind = LiteralText(element, "kind", "code128");
		var matrix = kind is "gs1-datamatrix" or "datamatrix" or "medicine-pack" or "udi";
		if (kind is null or "hibc" || (!matrix && AxtValues.IsMatrixKind(kind))) return;

		int? dpi;
		if (element["printer-resolution"] is { } explicitResolution)
			dpi = explicitResolution is { Bound: null, Expr: null } && explicitResolution.Parsed is int value ? value : null;
		else
		{
			// A page that names a printer decides, else the document.
			var host = element.PrinterPage?["printer"] is not null
				? element.PrinterPage
				: _printerHosts.FirstOrDefault(h => h.Kind == ElementKind.Document);
			dpi = host?["printer"] is { Bound: null, Expr: null } printer && printer.Parsed is string printerName
				&& TemplatePrinters.TryFind(_options.Elements, printerName, out var settings) ? settings?.Resolution : null;
		}
		if (dpi is not (>= 72 and <= 4800)) return;

		var preset = LiteralText(element, "dimensions", kind == "gs1-128" ? "logistics" : "none");
		if (preset is null || AxtValues.BarcodeDimensions(preset) is not { } range || range.MinimumHeight == 0 != matrix) return;

		double module;
		if (element["module-width"] is { } explicitModule)
		{
			if (explicitModule is not { Bound: null, Expr: null } || explicitModule.Parsed is not double value) return;
			module = value;
		}
		else if (element["size"] is not null && matrix) return;
		else module = range.TargetModuleWidth;

		var fit = TemplatePrinters.Fit(TemplatePrinters.RuleName(kind, range), dpi.Value,
			range.MinimumModuleWidth, module, range.MaximumModuleWidth);
		if (fit.Note is { } warning)
			Warning(element.Pos, "AXT0161", warning);
	}

	/// <summary>Errors that need only the element's attributes: an input encoder names its
	/// input, and GS1 element strings belong in a GS1 kind.</summary>
	private void CheckBarcodeData(CElement element)
	{
		var input = BarcodeInputs(element.Children).ToList();
		var kindAttribute = element["kind"];
		var kind = kindAttribute is null
			? "code128"
			: kindAttribute is { Bound: null, Expr: null } ? kindAttribute.Parsed as string ?? "code128" : null;
		if (kind is "medicine-pack" or "udi")
		{
			foreach (var missing in (kind == "medicine-pack" ? new[] { "product-code", "lot", "expiry", "serial" } : ["device-identifier"])
				.Where(name => element[name] is null))
				Error(element.Pos, "AXT0108", $"<barcode kind=\"{kind}\"> needs the attribute '{missing}'.");
			if (element["value"] is { } mixed)
				Error(mixed.Pos, "AXT0106", $"<barcode kind=\"{kind}\"> builds its data from its attributes, not from 'value'.");
		}
		else if (input.Count == 0 && element["value"] is null && element["labeler"] is null &&
			!element.Children.OfType<CElement>().Any())
			Error(element.Pos, "AXT0108", "<barcode> needs the attribute 'value', the text it encodes" +
				(AxtValues.IsGs1DataKind(kind) ? ", or <ai> elements inside it."
				: kind == "hibc" ? ", or the attributes 'labeler' and 'product'."
				: "."));
		if (input.Count > 0 && element["value"] is { } both)
			Error(both.Pos, "AXT0106", "<barcode> takes its data from the attribute 'value' or from the elements inside it, not from both.");

		foreach (var child in input)
		{
			if (kind is not null && child.Kind == ElementKind.BarcodeAi && !AxtValues.IsGs1DataKind(kind))
				Error(child.Pos, "AXT0103", $"<ai> belongs in a barcode of GS1 data (kind gs1-128, gs1-datamatrix, gs1-qr, gs1-digital-link, iso15434, gs1-databar-expanded or gs1-databar-expanded-stacked), not in kind {kind}.");
			else if (kind is not null && child.Kind == ElementKind.BarcodeDi && kind != "iso15434")
				Error(child.Pos, "AXT0103", $"<di> belongs in a barcode of kind iso15434, not in kind {kind}.");

			// A literal number names no application identifier; a bound one may still resolve.
			if (child.Kind == ElementKind.BarcodeAi && child["code"] is { Bound: null, Expr: null } named &&
				named.Parsed is string identifier && Gs1ApplicationIdentifier.Find(identifier.Trim()) is null)
				Error(named.Pos, "AXT0106", $"There is no GS1 application identifier ({identifier.Trim()}).");
		}
	}

	/// <summary>A named field element's name is an expression ({doc.total}, {sum('amount')}):
	/// parsed once into the element, checked against the field vocabulary like any text field;
	/// a plain binding stays a binding, since it renders its own value.</summary>
	private void ParseFieldName(CElement element)
	{
		var name = element["name"];
		if (name?.Parsed is not string value || value.Trim() is not { Length: > 0 } trimmed || _options.Fields.ContainsKey(trimmed))
			return;
		try
		{
			var text = TextTemplate.Parse("{" + trimmed + "}", name.Pos, _filters, _options.Limits);
			if (text.Segments is [{ Kind: SegmentKind.Field or SegmentKind.Call or SegmentKind.Binding }])
			{
				element.Field = text;
				return;
			}
		}
		catch (TemplateException) { /* reported below with the field vocabulary named */ }
		Error(name.Pos, "AXT0313", "<field name=\"" + trimmed + "\"> is not a field: use one such as page.count, doc.words or sum('amount'), or register it in TemplateOptions.Fields before the template loads.");
	}

	private void Children(XElement x, CElement element, Ctx context, Ctx flow, int depth)
	{
		XElement? previous = null;
		var filled = new HashSet<string>(StringComparer.Ordinal);
		foreach (XNodeBase node in x.Children)
		{
			if (_expansionExceeded) return;
			if (node is XText text)
			{
				// Text belongs in block or inline content, in a custom element and in markdown.
				bool accepts = element.Definition.AcceptsText &&
					(context == Ctx.Blocks || context == Ctx.Inline
						|| element.Definition.IsCustom || element.Kind == ElementKind.Markdown);
				if (!accepts)
				{
					if (!text.IsWhitespace)
						Error(text.Pos, "AXT0109", "Text is not allowed directly inside <" + x.Name + ">.");
					continue;
				}
				try
				{
					element.Children.Add(new CText(
						TextTemplate.Parse(text.Text, text.Pos, _filters, _options.Limits),
						text.IsWhitespace, text.Pos));
				}
				catch (TemplateException exception)
				{
					_diagnostics.AddRange(exception.Diagnostics);
				}
				continue;
			}

			var child = (XElement)node;
			// A picture beside text in block content lines up in the text.
			var childContext = InlinePictureContext(x, child, context);
			if (context == default)
			{
				// An element without a child context takes no child elements.
				Error(child.Pos, "AXT0103", $"<{x.Name}> has no child elements; <{child.Name}> is not allowed inside it.");
				continue;
			}

			// <else> and <else-if> follow an <if> or an <else-if> directly.
			bool branch = child.Name is "else" or "else-if" && IsTemplateNamespace(child);
			if (branch && previous is not { Name: "if" or "else-if" })
				Error(child.Pos, "AXT0113", "<" + child.Name + "> must follow an <if> or <else-if> directly.");

			if (child.Name == "define" && IsTemplateNamespace(child))
			{
				// A component is declared at document level, or in a fragment included there
				// (CollectComponents); anywhere deeper it is an error.
				if (context != Ctx.Document)
					Error(child.Pos, "AXT0150", "<define> is a child of <document>, or of a fragment included at document level.");
			}
			// A slot inside a container fills it with its content.
			else if (child is { Name: "slot" } slot2 && IsTemplateNamespace(slot2) && element.Definition.IsContainer)
			{
				var name = slot2.Attribute("name")?.Value.Trim();
				if (name is { Length: > 0 } && !filled.Add(name))
				{
					Error(slot2.Pos, "AXT0144", $"The slot '{name}' of <{x.Name}> is filled more than once.");
					continue;
				}
				if (FillSlot(child, depth + 1) is { } filling)
					element.Children.Add(filling);
			}
			else if (child.Name == "include" && IsTemplateNamespace(child) && (context & Ctx.Flow) != 0)
			{
				// An include is not an element: its fragment's children are spliced in with
				// the included template's source positions.
				Include(child, element, context, flow, depth);
			}
			else if (Element(child, childContext, flow, depth + 1) is { } childElement)
			{
				element.Children.Add(childElement);
			}

			previous = child;
		}
	}

	/// <summary>Splices an included fragment's content into <paramref name="parent"/>,
	/// checking the include itself and guarding against cycles, depth and expansion runaway.</summary>
	private void Include(XElement x, CElement parent, Ctx context, Ctx flow, int depth)
	{
		var src = Element(x, context, flow, depth + 1)?["src"]?.Parsed as string;
		if (src is null) return; // the src error was already reported

		if (_includeChain.Contains(src))
		{
			Error(x.Pos, "AXT0131", $"<include src=\"{src}\"> includes itself: {string.Join(" → ", _includeChain.Reverse().Append(src))}.");
			return;
		}
		if (_includeChain.Count >= _options.Limits.MaxIncludeDepth)
		{
			Error(x.Pos, "AXT0132", $"Includes are nested more than {_options.Limits.MaxIncludeDepth} levels deep (TemplateLimits.MaxIncludeDepth).");
			return;
		}
		if (_resources.Failed.TryGetValue(src, out var failed))
		{
			Error(x.Pos, "AXT0124", $"<include src=\"{Short(src)}\"> could not be read: {failed}");
			return;
		}
		if (!_resources.Includes.TryGetValue(src, out var fragment) || fragment is null)
		{
			Error(x.Pos, "AXT0130", $"{Capitalized(_resources.SourceName)} has no template named '{Short(src)}'.");
			return;
		}
		if (!CheckNamespace(fragment)) return;
		if (fragment.Name != "fragment")
		{
			Error(fragment.Pos, "AXT0133", $"An included template has <fragment> as its root, not <{fragment.Name}>.");
			return;
		}

		// Once the expanded template has grown past the limit, no further include or
		// component is spliced at all.
		_expandedCharacters += _resources.IncludeLengths.GetValueOrDefault(src);
		if (_expandedCharacters > _options.Limits.MaxExpandedCharacters)
		{
			_expansionExceeded = true;
			Error(x.Pos, "AXT0134", $"With its includes expanded, the template has more than {_options.Limits.MaxExpandedCharacters} characters (TemplateLimits.MaxExpandedCharacters); <include src=\"{src}\"> is used too often.");
			return;
		}

		// The fragment compiles against the parent's context: it is content of it, so the
		// same elements and rules apply to it as if they were written in its place.
		_includeChain.Push(src);
		var wrapper = new CElement(parent.Definition, x.Pos);
		Children(fragment, wrapper, context, flow, depth + 1);
		foreach (var node in wrapper.Children)
			(node.IncludedAt ??= []).Add(x.Pos); // outermost include first
		parent.Children.AddRange(wrapper.Children);
		_includeChain.Pop();
	}

	private void Attributes(XElement x, CElement element)
	{
		var definition = element.Definition;
		foreach (var attribute in x.Attributes)
		{
			// In the localization namespace, t:key replaces the element's text with the
			// catalogue's text.
			if (attribute.Namespace == "urn:garrarix:pdf:i18n")
			{
				if (attribute.Name != "key")
					Error(attribute.Pos, "AXT0104", $"The localization namespace has only t:key; t:{attribute.Name} is not known.");
				else if (definition.Kind is not (ElementKind.Text or ElementKind.Heading or ElementKind.Span or
						ElementKind.Strong or ElementKind.Em or ElementKind.Cell or ElementKind.GridCell))
					Error(attribute.Pos, "AXT0104", $"t:key replaces the text of an element; <{x.Name}> has no text to translate. Use it on <text>, <span>, <strong>, <em>, headings and cells.");
				else if (attribute.Value.Trim().Length == 0)
					Error(attribute.ValuePos, "AXT0106", "t:key needs a key such as time:invoice.total.");
				else
					element.I18nKey = attribute.Value.Trim();
				continue;
			}
			if (attribute.Namespace == XmlNamespace) // xml:lang on a text picks the language
				continue;
			if (attribute.Namespace.Length > 0)
			{
				Error(attribute.Pos, "AXT0104", $"The attribute {attribute.Name} in namespace '{attribute.Namespace}' is not known.", RemoveAttribute(attribute));
				continue;
			}

			if (definition.Attribute(attribute.Name) is not { } spec)
			{
				var accepted = definition.Attributes.Count == 0 ? "none" : string.Join(", ", definition.Attributes.Select(a => a.Name));
				var closest = TemplateFixes.Closest(attribute.Name, definition.Attributes.Select(a => a.Name).Where(n => x.Attribute(n) is null));
				Error(
					attribute.Pos,
					"AXT0104",
					$"<{x.Name}> has no attribute '{attribute.Name}'. Its attributes: {accepted}.",
					closest is not null
						? TemplateFixes.One($"Change '{attribute.Name}' to '{closest}'", attribute.Pos with { Column = attribute.Pos.Column + attribute.Prefix }, attribute.Name.Length, closest)
						: null,
					RemoveAttribute(attribute));
				continue;
			}

			// The style sheet elements keep their attribute values as written: the style
			// sheet reads them.
			if (definition.Kind is ElementKind.Styles or ElementKind.Numbering)
			{
				element.Attributes[spec.Name] = new CAttr(spec, attribute.Value, attribute.ValuePos) { Parsed = attribute.Value.Trim() };
				continue;
			}

			if (Attribute(spec, attribute) is { } parsed)
				element.Attributes[spec.Name] = parsed;
		}

		// A style attribute compiles to inline declarations for the element.
		if (element["style"] is { Parsed: string value } && definition.Kind is not (ElementKind.Styles or ElementKind.Numbering))
		{
			element.InlineStyle = CssCompiler.CompileInline(
				value, element["style"]!.Pos, _css ?? CompiledCss.Empty,
				_options.StrictStyles, _options.Limits, _diagnostics, HasFonts, CssPictures, _resources.DocumentName);
			_inlineStyles |= element.InlineStyle.Count > 0;
		}

		foreach (var required in definition.Attributes)
			if (required.Required && !element.Attributes.ContainsKey(required.Name) && x.Attribute(required.Name) is null)
				Error(
					x.Pos,
					"AXT0108",
					$"<{x.Name}> needs the attribute '{required.Name}': {required.Description}",
					TemplateFixes.One($"Add the attribute '{required.Name}'", x.Pos with { Column = x.Pos.Column + x.Prefix + x.Name.Length }, 0, " " + required.Name + "=\"\""));

		// A mark's name is its selector: where the label, image or anchor lands and the
		// target of a connector. Neither name nor key is an error here, not a mark that
		// silently never renders.
		if (definition.Kind == ElementKind.InlineMark)
		{
			if (x.Attribute("id") is null && x.Attribute("key") is null)
				Error(x.Pos, "AXT0108", $"<{x.Name}> needs the attribute 'id' (the name that <place relative-to> and <connect> refer to), or 'key' and 'value' (a value recorded for {{first-mark('key')}}).");
			else if (x.Attribute("key") is not null && x.Attribute("value") is null)
				Error(x.Pos, "AXT0108", $"<{x.Name} key> needs the attribute 'value': the text recorded under the key.");
		}

		// <meta> also takes arbitrary dc:/pdf:/xmp: names, matched lowercase by the metadata
		// writer; only the names it reserves are checked here, and only on constant text.
		if (definition.Kind == ElementKind.Meta && x.Attribute("name") is { } metaName
			&& metaName.Value.IndexOfAny(['{', '}']) < 0 && metaName.Value.Trim() is { Length: > 0 } key
			&& DocumentBuilder.MetadataKeyProblem(key) is { } problem)
			Error(metaName.ValuePos, "AXT0106", $"<meta name>: {problem}");

		CheckReferences(element);
	}

	private CAttr? Attribute(TemplateAttributeDefinition spec, XAttr attribute)
	{
		string value = attribute.Value;
		SourcePos at = attribute.ValuePos;
		try
		{
			switch (spec.Kind)
			{
				case TemplateAttributeKind.Expression:
				{
					// 'each' names the loop variable beside its expression.
					if (spec.Name == "each")
					{
						var (target, expr) = ExprParser.ParseEach(value, at, _filters, _options.Limits);
						return new CAttr(spec, value, at) { Expr = expr, Parsed = target };
					}
					return new CAttr(spec, value, at) { Expr = ExprParser.Parse(value, at, _filters, _options.Limits) };
				}
				default:
				{
					// A verbatim attribute keeps its text whole: bindings and filters are
					// not interpreted there, so the literal reading below applies and a
					// value with braces in it stays literal.
					if (!spec.Verbatim && value.AsSpan().IndexOfAny('{', '}') >= 0)
					{
						var template = TextTemplate.Parse(value, at, _filters, _options.Limits);
						if (!template.IsLiteral)
						{
							if (!spec.Bindable)
							{
								Error(at, "AXT0105", $"The attribute '{spec.Name}' is fixed and cannot contain bindings.");
								return null;
							}
							if (spec.Kind == TemplateAttributeKind.Binding && template.Single is null)
							{
								Error(at, "AXT0106", $"The attribute '{spec.Name}' takes one binding to the data only, such as {{data.font}}, with no text around it.");
								return null;
							}
							if (template.HasLayoutTokens && !spec.Fields)
							{
								Error(at, "AXT0207", "{page.number}, {page.count}, {page.label}, {ref(…)}, {page-of(…)} and the other layout fields can only be used in text content, not in attributes.");
								return null;
							}
							if (spec.Kind == TemplateAttributeKind.Resource)
								_boundPictures = true;
							return new CAttr(spec, value, at) { Bound = template };
						}
						value = template.Literal!;
					}

					if (spec.Kind == TemplateAttributeKind.Binding && !string.IsNullOrWhiteSpace(value))
						throw new FormatException("'" + value + "' is not a binding; this attribute takes a binding to the data only, such as {data.font}.");

					// An attribute with an options parser reads the value with the template
					// options; any other parses it on its own.
					var optionsParser = spec.OptionsParser;
					var parsed = optionsParser != null ? optionsParser(value, _options) : spec.Parse(value);
					if (spec.Kind == TemplateAttributeKind.Classes && parsed is string classes)
						CheckClasses(classes, at, attribute.Verbatim && value == attribute.Value ? value : null);
					return new CAttr(spec, value, at) { Parsed = parsed };
				}
			}
		}
		catch (FormatException exception)
		{
			Error(at, "AXT0106", "The attribute '" + spec.Name + "': " + exception.Message, ChangeKeyword(spec, attribute, value));
			return null;
		}
		catch (TemplateException exception)
		{
			_diagnostics.AddRange(exception.Diagnostics);
			return null;
		}
	}

	/// <summary>The quick fix for a keyword that only differs by case or with one edit:
	/// <c>val="True"</c> changes to <c>val="true"</c>, and <c>column="bode"</c> to
	/// <c>column="body"</c>, on the value's bytes. Numbers and lengths and the special keywords
	/// (<c>bind</c>, <c>none</c>, <c>auto</c>) take none: only the attribute that takes one
	/// keyword from a short list, and whose value is that keyword misspelled.</summary>
	private static TemplateFix? ChangeKeyword(TemplateAttributeDefinition spec, XAttr attribute, string raw)
	{
		var keywords = spec.Kind switch
		{
			TemplateAttributeKind.Boolean => (IReadOnlyList<string>)["true", "false"],
			TemplateAttributeKind.Choice when !spec.Multiple && spec.Pattern is null => spec.Values,
			_ => [],
		};
		var text = raw.Trim();
		if (keywords.Count == 0 || !attribute.Verbatim || raw != attribute.Value || text.Length == 0 || text.Contains(' ', StringComparison.Ordinal)) return null;
		if (TemplateFixes.Closest(text, keywords) is not { } closest) return null;

		var start = attribute.ValuePos with { Column = attribute.ValuePos.Column + raw.IndexOf(text, StringComparison.Ordinal) };
		return TemplateFixes.One($"Change '{text}' to '{closest}'", start, text.Length, closest);
	}

	private static TemplateFix? RemoveAttribute(XAttr attribute) => attribute is { RemoveStart: { } start, RemoveLength: > 0 }
		? TemplateFixes.One("Remove the attribute '" + attribute.Name + "'", start, attribute.RemoveLength, string.Empty)
		: (TemplateFix?)null;

	private static TemplateFix? RenameElement(XElement x, IEnumerable<string> known)
	{
		if (TemplateFixes.Closest(x.Name, known) is not { } closest) return null;
		var column = x.Pos with { Column = x.Pos.Column + x.Prefix };
		// Renaming both tags keeps the suggested fix well-formed in one pass.
		var edits = new List<TemplateEdit>(1) { new(column.Line, column.Column, x.Name.Length, closest) };
		if (x.EndPos is { } end) edits.Add(new(end.Line, end.Column + x.Prefix, x.Name.Length, closest));
		return new TemplateFix($"Change <{x.Name}> to <{closest}>", edits);
	}

	private static int Token(string value, string token)
	{
		// The attribute's source spelling stands in for the parsed value, and a value with
		// a segment break does not stand in for it: the newline is recorded verbatim, and
		// the fix could not split a class there.
		if (value.Contains('\n', StringComparison.Ordinal)) return -1;

		// The class as its own token: padded by a space or the value's ends, and found
		// once, so a duplicate is not guessed at.
		int position = -1;
		for (int found = value.IndexOf(token, StringComparison.Ordinal); found >= 0; found = value.IndexOf(token, found + 1, StringComparison.Ordinal))
		{
			int after = found + token.Length;
			var edge = (found == 0 || value[found - 1] == ' ') && (after == value.Length || value[after] == ' ');
			if (!edge) continue;
			if (position >= 0) return -1;
			position = found;
		}
		return position;
	}

	/// <summary>Collects the reusable components of <paramref name="parent"/> and of the
	/// fragments it reaches with <c>include</c> at document level: a component sits anywhere
	/// above its uses, like a class, and reaches the templates the document includes. Each
	/// must be the only one of its name and not shadow an element.</summary>
	private void CollectComponents(XElement parent, HashSet<string> visited, int depth)
	{
		foreach (var child in parent.Children.OfType<XElement>().Where(IsTemplateNamespace))
		{
			if (child.Name == "define")
				DefineComponent(child);
			else if (child.Name == "include"
				&& depth < _options.Limits.MaxIncludeDepth
				&& child.Attribute("src")?.Value.Trim() is { Length: > 0 } src
				&& visited.Add(src)
				&& _resources.Includes.GetValueOrDefault(src) is { Name: "fragment" } fragment
				&& IsTemplateNamespace(fragment))
			{
				CollectComponents(fragment, visited, depth + 1);
			}
		}
	}

	private void DefineComponent(XElement define)
	{
		foreach (var stray in define.Attributes.Where(a => a.Namespace.Length == 0 && a.Name is not ("name" or "params")))
			Error(stray.Pos, "AXT0104", $"<define> has no attribute '{stray.Name}'. Its attributes: name, params.");

		if (define.Attribute("name") is not { } named)
		{
			Error(define.Pos, "AXT0108", "<define> needs the attribute 'name': the component name, used as the element name.");
			return;
		}
		var name = named.Value.Trim();
		if (name.Length == 0 || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')))
		{
			Error(named.ValuePos, "AXT0106", $"'{name}' is not a component name; use letters, digits, '-' and '_'.");
			return;
		}
		if (_options.Elements.Find(name, Ctx.Document | Ctx.Styles | Ctx.Master
			| Ctx.Layer | Ctx.Blocks | Ctx.Inline | Ctx.Table | Ctx.Cells | Ctx.GridCells | Ctx.Switch | Ctx.Root | Ctx.ListItems | Ctx.BarcodeData
			| Ctx.GenderSwitch) is not null)
		{
			Error(named.ValuePos, "AXT0151", $"<define name=\"{name}\"> has the name of the element <{name}>; give the component a name of its own.");
			return;
		}
		if (_components.ContainsKey(name))
		{
			Error(named.ValuePos, "AXT0151", $"There is more than one <define name=\"{name}\">.");
			return;
		}

		// A use's attributes land on the component's root element, so they must parse as
		// attributes of it: the parameters are text attributes, readable in the component's
		// bindings as plain names.
		var parameters = new List<TemplateAttributeDefinition>();
		if (define.Attribute("params") is { } declared)
			foreach (var part in declared.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				if (part.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_') || !char.IsAsciiLetter(part[0]))
					Error(declared.ValuePos, "AXT0106", $"'{part}' is not a parameter name; use letters, digits and '_', starting with a letter, so it can be read in bindings.");
				else if (parameters.Any(p => p.Name == part))
					Error(declared.ValuePos, "AXT0106", $"The parameter '{part}' is listed twice.");
				else
					parameters.Add(new TemplateAttributeDefinition(part, TemplateAttributeKind.Text, $"The parameter '{part}' of the component; a variable inside it."));
			}

		var slots = new HashSet<string>(StringComparer.Ordinal);
		int weight = Weigh(define, slots);
		var definition = new TemplateElementDefinition(name, $"The component {name}, defined in the template.",
			parameters, ElementKind.Component, Ctx.Flow, Ctx.Flow, true);
		_components[name] = new Component(define, definition, weight, slots);
	}

	/// <summary>The size of a component's content for the expansion guard: roughly the
	/// serialized text of its element tree, so the guard counts a template's size the same
	/// whether its parts are spliced inline or within components.</summary>
	internal static long Weigh(IEnumerable<XNodeBase> nodes) => nodes.Sum(n => (long)(n is XText text ? text.Text.Length : Weigh((XElement)n, [])));

	/// <summary>The size of <paramref name="element"/> for the expansion guard, collecting
	/// the names of the slots it holds into <paramref name="slots"/>.</summary>
	private static int Weigh(XElement element, HashSet<string> slots)
	{
		int size = (2 * element.Name.Length) + 5;
		foreach (var attribute in element.Attributes)
			size += attribute.Name.Length + attribute.Value.Length + 4;
		if (element.Name == "slot" && IsTemplateNamespace(element))
			slots.Add(element.Attribute("name")?.Value.Trim() ?? string.Empty);
		foreach (var child in element.Children)
			size += child is XText text ? text.Text.Length : Weigh((XElement)child, slots);
		return size;
	}

	/// <summary>Splices a component's content into its use: the attributes of the use land
	/// on the component's root element; content without a slot fills the default one, named
	/// slots fill their named slots, and the component's own content stands around the slots.
	/// The content is compiled per use, so a component repeated over content shares nothing
	/// mutable between its copies.</summary>
	private CElement? UseComponent(XElement x, Component component, Ctx context, Ctx flow, int depth)
	{
		var name = component.Definition.Name;
		if ((context & Ctx.Flow) == 0 || context == Ctx.Document)
		{
			Error(x.Pos, "AXT0103", $"The component <{name}> is not allowed here. Allowed here: {Allowed(context)}.");
			return null;
		}
		if (_fills.Any(f => f.Component == name))
		{
			Error(x.Pos, "AXT0152", $"The component <{name}> uses itself: {string.Join(" → ", _fills.Reverse().Select(f => f.Component).Append(name))}.");
			return null;
		}

		_expandedCharacters += component.Weight;
		if (_expandedCharacters > _options.Limits.MaxExpandedCharacters)
		{
			_expansionExceeded = true;
			Error(x.Pos, "AXT0134", $"With its includes and components expanded, the template has more than {_options.Limits.MaxExpandedCharacters} characters (TemplateLimits.MaxExpandedCharacters); <{name}> is used too often.");
			return null;
		}

		var element = new CElement(component.Definition, x.Pos);
		Attributes(x, element);

		// The direct children that fill named slots leave the content the default slot
		// shows; the rest of them is that content.
		var named = new Dictionary<string, List<XNodeBase>>(StringComparer.Ordinal);
		var unnamed = new List<XNodeBase>();
		foreach (var node in x.Children)
		{
			if (node is XElement { Name: "slot" } slot && IsTemplateNamespace(slot) &&
				slot.Attribute("name")?.Value.Trim() is { Length: > 0 } slotName)
			{
				if (!component.Slots.Contains(slotName))
				{
					var known = component.Slots.Where(s => s.Length > 0).ToList();
					Error(slot.Pos, "AXT0143", $"The component <{name}> has no <slot name=\"{slotName}\">." +
						(known.Count > 0 ? " Its slots: " + string.Join(", ", known) + "." : string.Empty));
				}
				else if (!named.TryAdd(slotName, slot.Children))
					Error(slot.Pos, "AXT0144", $"The slot '{slotName}' of <{name}> is filled more than once.");
			}
			else
			{
				unnamed.Add(node);
			}
		}
		if (!component.Slots.Contains(string.Empty) && unnamed.FirstOrDefault(n => n is XElement or XText { IsWhitespace: false }) is { } stray)
			Error(stray.Pos, "AXT0143", $"The component <{name}> has no default <slot/> for content; put the content into a named slot" +
				(component.Slots.Count > 0 ? " (" + string.Join(", ", component.Slots) + ")" : string.Empty) +
				", or add <slot/> to its <define>.");

		_fills.Push(new SlotFill(name, named, unnamed));
		try
		{
			Children(component.Define, element, context, flow, depth + 1);
		}
		finally
		{
			_fills.Pop();
		}
		return element;
	}

	/// <summary>A slot inside a component definition: the use's content for the named slot
	/// (or its default) fills here instead — compiled per use, with the fills below the
	/// definition in effect, so the caller's scope reaches the fill's bindings while the
	/// component's parameters stay out of it — else the slot's own content.</summary>
	private CElement Slot(XElement x, CElement element, Ctx flow, int depth)
	{
		var name = element["name"]?.Parsed as string ?? string.Empty;
		if (_fills.Count > 0)
		{
			var fill = _fills.Pop();
			try
			{
				var content = name.Length == 0 ? fill.Unnamed : fill.Named.GetValueOrDefault(name);
				// Whitespace fills nothing: the slot's own content still applies.
				if (content is not null && content.Any(n => n is XElement or XText { IsWhitespace: false }))
				{
					_expandedCharacters += fill.Weigh(name, content);
					if (_expandedCharacters > _options.Limits.MaxExpandedCharacters)
					{
						_expansionExceeded = true;
						Error(x.Pos, "AXT0134", $"With its includes and components expanded, the template has more than {_options.Limits.MaxExpandedCharacters} characters (TemplateLimits.MaxExpandedCharacters); the content of the slot{(name.Length == 0 ? string.Empty : " '" + name + "'")} of <{fill.Component}> is used too often.");
						return element;
					}

					element.CallerScope = true;
					var filling = new XElement(x.Name, x.Namespace, x.Pos);
					filling.Children.AddRange(content);
					Children(filling, element, flow, flow, depth);
					return element;
				}
			}
			finally
			{
				_fills.Push(fill);
			}
		}
		Children(x, element, flow, flow, depth);
		return element;
	}

	/// <summary>A named slot's content: compiled as blocks, since a component slot fills
	/// block-level regions of the document.</summary>
	private CElement FillSlot(XElement x, int depth)
	{
		var slot = new CElement(_options.Elements.Find("slot", Ctx.Blocks)!, x.Pos) { IsFill = true };
		Attributes(x, slot);
		Children(x, slot, Ctx.Blocks, Ctx.Blocks, depth);
		return slot;
	}

	private void CheckReferences(CElement element)
	{
		if (element.Kind is ElementKind.InlineMark or ElementKind.Br or ElementKind.Newspaper or ElementKind.Merge or ElementKind.Spread)
		{
			foreach (var name in MasterAttributes)
				if (element[name] is { } master && master.Parsed is string masterName && !_masters.Contains(masterName))
				{
					var known = _masters.Where(m => m.Length > 0).ToList();
					var closest = master.Raw == masterName ? TemplateFixes.Closest(masterName, known) : null;
					Error(
						master.Pos,
						"AXT0114",
						$"There is no <master name=\"{masterName}\">." + (known.Count > 0 ? " Masters: " + string.Join(", ", known) + "." : " Declare it as a child of <document>."),
						closest is null ? null : TemplateFixes.One($"Change '{masterName}' to '{closest}'", master.Pos, masterName.Length, closest));
				}
		}

		if (element.Kind == ElementKind.Running && (element["column"] is null == (element["value"] is null)))
			Error(element.Pos, "AXT0106", "<running> needs either column (a column read as numbers, counted from 1) or value (an expression per body row), not both and not neither.");
		else if (element.Kind == ElementKind.Running && element["column"] is { Parsed: int column } && column < 1)
			Error(element["column"]!.Pos, "AXT0106", "The column of <running> is counted from 1.");

		if (element.Kind == ElementKind.Heading && element["level"] is { Parsed: int level } levelAttribute && level is < 1 or > 6)
			Error(levelAttribute.Pos, "AXT0106", "A heading level is from 1 to 6.");
		// Numbering forms name an existing heading level.
		if (element.Kind == ElementKind.NumberingLevel && element["n"] is { Parsed: int depth } levelNumber)
		{
			if (depth is < 1 or > 6)
				Error(levelNumber.Pos, "AXT0106", "A heading level is from 1 to 6.");
			else if (element["format"] is { Parsed: string format } formatAttribute)
			{
				try { AxtValues.NumberingFormat(format, depth); }
				catch (FormatException exception) { Error(formatAttribute.Pos, "AXT0106", exception.Message); }
			}
		}
		if (element.Kind == ElementKind.Toc && element["depth"] is { Parsed: int tocDepth } && tocDepth is < 1 or > 6)
			Error(element["depth"]!.Pos, "AXT0106", "The depth of a table of contents is a heading level from 1 to 6.");
		if (element.Kind == ElementKind.Document && element["bookmarks"] is { Parsed: int bookmarks } && bookmarks is < 0 or > 6)
			Error(element["bookmarks"]!.Pos, "AXT0106", "bookmarks is the deepest heading level that becomes a bookmark, 0 to 6.");
	}

	private void CheckClasses(string classes, SourcePos pos, string? raw = null)
	{
		foreach (var name in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
			if (!_classes.Contains(name))
			{
				var token = raw is null ? -1 : Token(raw, name);
				var closest = token < 0 ? null : TemplateFixes.Closest(name, _classes);
				Error(
					pos,
					"AXT0107",
					$"There is no style class '{name}'. Declare it in <styles>: <class name=\"{name}\" …/>. Known classes: {string.Join(", ", _classes.Order(StringComparer.Ordinal))}.",
					closest is null ? null : TemplateFixes.One($"Change '{name}' to '{closest}'", pos with { Column = pos.Column + token }, name.Length, closest));
			}
	}

	private void CheckAnchorPositioning(CElement root)
	{
		var all = new List<CElement>();
		var stack = new Stack<CElement>([root]);
		while (stack.TryPop(out var element))
		{
			all.Add(element);
			foreach (var child in element.Children.OfType<CElement>())
				stack.Push(child);
		}

		CheckWidths(all);
		CheckClassSideMargins(all);
		CheckInlineDisplay(all);
		CheckGeneratedContent(root);

		foreach (var element in all.Where(e => e.InlineStyle is { Count: > 0 }))
			CheckAnchorDeclarations(element.InlineStyle!, element.Definition, $"the style attribute of <{element.Definition.Name}>");

		if (_css is not { Rules.Count: > 0 })
			return;

		// The element selectors each rule names, and the elements each id selector matches:
		// a rule against only the elements it can select, so the warnings name them.
		Dictionary<string, HashSet<TemplateElementDefinition>>? byId = null;

		foreach (var rule in _css.Rules)
		{
			if (!rule.Declarations.Any(d => IsAnchorDeclaration(d) || IsSideMargin(d)))
				continue;

			var subject = rule.Selector.Compounds[0].Parts;
			var type = subject.OfType<CssTypeSelector>().FirstOrDefault();
			IEnumerable<TemplateElementDefinition> applies;
			if (type is not null)
				applies = _options.Elements.Elements.Where(d => d.Namespace.Length == 0 && d.Name == type.Name);
			else if (subject.OfType<CssIdSelector>().FirstOrDefault() is { } id)
			{
				byId ??= IndexById(all);
				applies = byId.TryGetValue(id.Name, out var named) ? named : [];
			}
			else
				continue; // a rule without a type or id selector is not checked here
			foreach (var definition in applies.Distinct())
				CheckAnchorDeclarations(rule.Declarations, definition, $"'{rule.Selector}', which selects <{definition.Name}>,");
		}
	}

	/// <summary>Whether a declaration is read by anchor positioning: the anchor name, or a
	/// property only a place takes.</summary>
	private static bool IsAnchorDeclaration(CssCompiledDeclaration declaration) =>
		declaration.Key == "anchor-name" || Array.IndexOf(PlaceOnlyAnchorKeys, declaration.Key) >= 0;

	/// <summary>Warns where a class gives an element that is not a block side margins, in
	/// <c>&lt;styles&gt;</c> or through a CSS rule of classes: the element does not apply
	/// them, so the declaration is dead weight.</summary>
	private void CheckClassSideMargins(List<CElement> all)
	{
		var attributed = new List<(string[] Names, CssStyleRule Rule)>();
		foreach (var rule in _css?.Rules ?? [])
		{
			if (!rule.Declarations.Any(IsSideMargin)) continue;
			// A pseudo-element styles the text the class sets, not the element the rule
			// names, so such a rule never reaches a margin and does not count as one.
			if (rule.Selector.PseudoElement != default) continue;
			var subject = rule.Selector.Compounds[0].Parts;
			if (subject.Count == 0 || !subject.All(p => p is CssClassSelector)) continue;
			attributed.Add((subject.Cast<CssClassSelector>().Select(c => c.Name).ToArray(), rule));
		}
		if (_classSideMargins.Count == 0 && attributed.Count == 0) return;
		var reported = new HashSet<(SourcePos Pos, TemplateElementDefinition Definition)>();
		var loaded = attributed.Any(r => r.Rule.Selector.Compounds.Count > 1) ? new LoadedCssElement.Tree(all) : null;
		foreach (var element in all)
		{
			if (BuiltInElements.TakesMargins(element.Definition.Kind)) continue;
			if (element["class"]?.Parsed is not string classes || classes.Length == 0) continue;
			var classNames = classes.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			foreach (var name in classNames)
			{
				if (!_classSideMargins.TryGetValue(name, out var margins)) continue;
				foreach (var (property, pos) in margins)
				{
					if (!reported.Add((pos, element.Definition))) continue;
					if (element.Definition.IsCustom)
						Warning(pos, "AXT0244",
							$"'{property}' in the class '{name}', which <{element.Definition.Name}> uses, is not applied: <{element.Definition.Name}> is a custom element, and custom elements take no left and right margins. Put it in a <box> with the margins.");
					else
						Warning(pos, "AXT0244",
							$"'{property}' in the class '{name}', which <{element.Definition.Name}> uses, is not applied: <{element.Definition.Name}> is not a block. Paragraphs, headings, lists, tables, grids, boxes, images, codes and charts take left and right margins.");
				}
			}
			// A rule over several classes applies where every one of them is present:
			// warned where it supports nothing, plainly or through a selector it matches.
			foreach (var (names, rule) in attributed)
			{
				if (!names.All(c => Array.IndexOf(classNames, c) >= 0)) continue;
				if (rule.Selector.Compounds.Count > 1 && !rule.Selector.Matches(loaded!.Of(element))) continue;
				foreach (var declaration in rule.Declarations.Where(IsSideMargin))
				{
					if (!reported.Add((declaration.Pos, element.Definition))) continue;
					if (element.Definition.IsCustom)
						Warning(declaration.Pos, "AXT0244",
							$"'{declaration.Key}' in '{rule.Selector}', which <{element.Definition.Name}> uses through its class, is not applied: <{element.Definition.Name}> is a custom element, and custom elements take no left and right margins. Put it in a <box> with the margins.");
					else
						Warning(declaration.Pos, "AXT0244",
							$"'{declaration.Key}' in '{rule.Selector}', which <{element.Definition.Name}> uses through its class, is not applied: <{element.Definition.Name}> is not a block. Paragraphs, headings, lists, tables, grids, boxes, images, codes and charts take left and right margins.");
				}
			}
		}
	}

	/// <summary>Warns on generated content the runtime does not place: a pseudo-element with
	/// content on an element that has no text of its own, leaders outside the entries of a
	/// table of contents, list or index, and a style sheet numbering beside a
	/// <c><![CDATA[<numbering>]]></c> element, which wins.</summary>
	private void CheckGeneratedContent(CElement root)
	{
		var css = _css;
		if (css is null) return;

		if (css.Numbering is { } declaration)
		{
			var styles = root.Children.OfType<CElement>().FirstOrDefault(e => e.Kind == ElementKind.Styles);
			if (styles?.Children.OfType<CElement>().Any(e => e.Kind == ElementKind.Numbering) == true)
				Warning(declaration.Pos.GetValueOrDefault(), "AXT0244",
					"The heading and caption counters of the style sheet are not applied: the <numbering> of the styles sets the numbering. Keep one of them.");
		}

		foreach (var rule in css.PseudoRules)
		{
			if (rule.Selector.Compounds[0].Parts.OfType<CssTypeSelector>().FirstOrDefault()?.Name is not { } name) continue;
			if (rule.Declarations[^1].Value is not CssContent { None: false } content) continue;
			var pos = rule.Declarations[^1].Pos;
			if (CssGeneratedContent.LeaderElements.Contains(name))
			{
				// On toc, list-of and index the rule sets how the leaders run: leader(dotted)
				// or leader(space), on the after pseudo between the title and the number.
				if (rule.Selector.PseudoElement == CssPseudoElement.After && content.Leader is not null) continue;
				Warning(pos, "AXT0244", $"The content of '{rule.Selector}' is not applied: on <{name}>, ::after with leader(dotted) or leader(space) sets the leaders of the entries, which hold their numbers and pages already.");
			}
			else if (!CssGeneratedContent.TextElements.Contains(name))
				Warning(pos, "AXT0244",
					$"The content of '{rule.Selector}' is not applied: <{name}> has no text of its own. ::before and ::after apply to text, headings, captions, list items, cells and inline elements.");
			else if (content.Leader is not null)
				Warning(pos, "AXT0244", $"leader() in '{rule.Selector}' is not applied: leaders apply in the ::after of toc, list-of and index.");
		}
	}

	/// <summary>Whether <paramref name="declaration"/> offsets the element from its side: a
	/// declared <c>margin-left</c> or a declared <c>margin-right</c>, zero excepted, since a
	/// zero side margin moves nothing and tolerates every element.</summary>
	private static bool IsSideMargin(CssCompiledDeclaration declaration) =>
		declaration.Key is "margin-left" or "margin-right"
		&& declaration.Value is Length { Value: not 0 };

	/// <summary>Warns on a <c>display</c> of <c>inline</c> or <c>inline-block</c> that no
	/// element it reaches takes: text and headings, boxes for <c>inline-block</c>, and
	/// elements that are no blocks anyway.</summary>
	private void CheckInlineDisplay(List<CElement> all)
	{
		foreach (var element in all)
			if (element.InlineStyle is { Count: > 0 } declarations && Display(declarations) is { } display
				&& !InlineDisplayApplies(element, display))
				Warning(declarations.Last(d => d.Key == "display").Pos, "AXT0244",
					$"display: {display} in the style attribute of <{element.Definition.Name}> is not applied: it sets the text of text and heading elements in the paragraph around them, and inline-block sets boxes side by side.");
		foreach (var rule in _css?.Rules ?? [])
		{
			if (rule.Medium == CssMedium.Screen) continue;
			if (Display(rule.Declarations) is not { } display) continue;
			var subject = rule.Selector.Compounds[^1];
			var matching = all.Where(e => MaySelect(subject, e)).ToList();
			if (matching.Count > 0 && !matching.Exists(e => InlineDisplayApplies(e, display)))
				Warning(rule.Declarations.Last(d => d.Key == "display").Pos, "AXT0244",
					$"display: {display} in '{rule.Selector}' is not applied: it sets the text of text and heading elements in the paragraph around them, and inline-block sets boxes side by side, and the rule selects none of them.");
		}
	}

	/// <summary>Warns on a <c>width</c> the element does not take: boxes, images, table and
	/// grid cells and floating elements take one.</summary>
	private void CheckWidths(List<CElement> all)
	{
		var floatSubjects = _css?.Rules.Where(r => HasFloat(r.Declarations)).Select(r => r.Selector.Compounds[^1]).ToList() ?? [];

		bool MayTakeWidth(CElement element) =>
			element.Kind is ElementKind.Box or ElementKind.Cell or ElementKind.GridCell or ElementKind.Image or ElementKind.Svg
			|| element.InlineStyle is { } declarations && HasFloat(declarations)
			|| floatSubjects.Exists(subject => MaySelect(subject, element));

		foreach (var element in all)
			if (element.InlineStyle is { } declarations
				&& declarations.LastOrDefault(d => d.Key == "width") is { } own
				&& !MayTakeWidth(element))
				Warning(own.Pos, "AXT0244",
					$"The property 'width' in the style attribute of <{element.Definition.Name}> is not applied: boxes, images, table and grid cells and elements with float: left or right take a width.");
		foreach (var rule in _css?.Rules ?? [])
		{
			if (!HasFloat(rule.Declarations))
			{
				if (rule.Declarations.LastOrDefault(d => d.Key == "width") is not { } declaration) continue;
				var subject = rule.Selector.Compounds[^1];
				var matching = all.Where(e => MaySelect(subject, e)).ToList();
				if (matching.Count > 0 && !matching.Exists(MayTakeWidth))
					Warning(declaration.Pos, "AXT0244",
						$"The property 'width' in '{rule.Selector}' is not applied: boxes, images, table and grid cells and elements with float: left or right take a width, and the rule selects none of them.");
			}
		}
	}

	/// <summary>Whether a rule's subject may select <paramref name="element"/>: a type, id or
	/// class that does not match rules it out, a bound id or class and any other selector
	/// part do not.</summary>
	private static bool MaySelect(CssCompound subject, CElement element)
	{
		static bool IsBound(CAttr attribute) =>
			attribute.Bound is not null || attribute.Expr is not null || attribute.Raw.Contains('{', StringComparison.Ordinal);
		foreach (var part in subject.Parts)
			switch (part)
			{
				case CssTypeSelector type when type.Name != element.Definition.Name:
					return false;
				case CssIdSelector id when element["id"] is not { } forId || !IsBound(forId) && forId.Raw.Trim() != id.Name:
					return false;
				case CssClassSelector @class when element["class"] is not { } forClass || !IsBound(forClass) && Array.IndexOf(forClass.Raw.Split(' ', StringSplitOptions.RemoveEmptyEntries), @class.Name) < 0:
					return false;
			}
		return true;
	}

	/// <summary>The last <c>display</c> of the declarations when it is <c>inline</c> or
	/// <c>inline-block</c>, else null.</summary>
	internal static string? Display(IReadOnlyList<CssCompiledDeclaration> declarations)
	{
		var display = declarations.LastOrDefault(d => d.Key == "display")?.Value as string;
		return display is "inline" or "inline-block" ? display : null;
	}

	/// <summary>Whether <paramref name="element"/> takes an inline <paramref name="display"/>:
	/// text and headings do, a box takes <c>inline-block</c>, and an element that is no block
	/// is inline anyway.</summary>
	internal static bool InlineDisplayApplies(CElement element, string display) =>
		element.Kind is ElementKind.Text or ElementKind.Heading
		|| display == "inline-block" && element.Kind == ElementKind.Box
		|| (element.Definition.Contexts & Ctx.Blocks) == 0;

	/// <summary>Whether the declarations set a <c>float</c>.</summary>
	internal static bool HasFloat(IReadOnlyList<CssCompiledDeclaration> declarations) =>
		declarations.Any(d => d.Key == "float" && d.Value != null);

	/// <summary>Warns on each anchor declaration and side margin an element does not
	/// support: the declaration is written down and nothing else.</summary>
	private void CheckAnchorDeclarations(IReadOnlyList<CssCompiledDeclaration> declarations, TemplateElementDefinition definition, string where)
	{
		foreach (var declaration in declarations)
		{
			if (definition.Kind != ElementKind.Place && Array.IndexOf(PlaceOnlyAnchorKeys, declaration.Key) >= 0
				&& (declaration.Key is "position-anchor" or "position-area" || declaration.Value is CssAnchorInset))
				Warning(declaration.Pos, "AXT0244", $"'{declaration.Key}' in {where} is not applied: anchor positioning places only <place> elements. Wrap the content in <place>.");
			else if (declaration.Key == "anchor-name" && !BuiltInElements.IsNameable(definition))
				Warning(declaration.Pos, "AXT0244", $"anchor-name in {where} is not applied: <{definition.Name}> cannot take an id, so nothing can be placed at it.");
			// A custom element takes no side margins; a box around it does.
			else if (IsSideMargin(declaration) && definition.IsCustom)
				Warning(declaration.Pos, "AXT0244", $"'{declaration.Key}' in {where} is not applied: <{definition.Name}> is a custom element, and custom elements take no left and right margins. Put it in a <box> with the margins.");
			// Only blocks take side margins.
			else if (IsSideMargin(declaration) && !BuiltInElements.TakesMargins(definition.Kind))
				Warning(declaration.Pos, "AXT0244", $"'{declaration.Key}' in {where} is not applied: <{definition.Name}> is not a block. Paragraphs, headings, lists, tables, grids, boxes, images, codes and charts take left and right margins.");
		}
	}

	private static Dictionary<string, HashSet<TemplateElementDefinition>> IndexById(List<CElement> all)
	{
		var byId = new Dictionary<string, HashSet<TemplateElementDefinition>>(StringComparer.Ordinal);
		foreach (var element in all)
			if (element["id"]?.Parsed is string id)
			{
				if (!byId.TryGetValue(id, out var named))
					byId[id] = named = new(ReferenceEqualityComparer.Instance);
				named.Add(element.Definition);
			}
		return byId;
	}

	private void Error(SourcePos pos, string code, string message) =>
		_diagnostics.Add(new TemplateDiagnostic(TemplateSeverity.Error, code, message, pos.Line, pos.Column, pos.Template));

	private void Error(SourcePos pos, string code, string message, params TemplateFix?[] fixes)
	{
		var usable = fixes.OfType<TemplateFix>().ToArray();
		_diagnostics.Add(new TemplateDiagnostic(TemplateSeverity.Error, code, message, pos.Line, pos.Column, pos.Template)
		{
			Fixes = usable.Length == 0 ? [] : usable
		});
	}

	private void Warning(SourcePos pos, string code, string message) =>
		_diagnostics.Add(new TemplateDiagnostic(TemplateSeverity.Warning, code, message, pos.Line, pos.Column, pos.Template));

	/// <summary>The picture resolver handed to the cascade, built once per compile.</summary>
	private CssPictures CssPictures =>
		_pictures ??= new CssPictures(_resources.Images, _resources.Refused, _resources.Failed, _resources.MediaTypes, _resources.SourceName);

	/// <summary>Reads an <c>attachment</c> element's file bytes from the resources the
	/// resolver read.</summary>
	private void LoadFile(CElement element)
	{
		if (element["src"]?.Parsed is not string src) return;
		SourcePos at = element["src"]!.Pos;
		if (_resources.Refused.TryGetValue(src, out var refused))
		{
			Error(at, "AXT0123", "<attachment src=\"" + Short(src) + "\"> is refused by the resolver: " + refused);
			return;
		}
		if (_resources.Failed.TryGetValue(src, out var failed))
		{
			Error(at, "AXT0124", "<attachment src=\"" + Short(src) + "\"> could not be read: " + failed);
			return;
		}
		if (!_resources.Images.TryGetValue(src, out var bytes) || bytes is not { } data)
		{
			Error(at, "AXT0122", Capitalized(_resources.SourceName) + " has no resource '" + Short(src) + "'.");
			return;
		}
		element.FileData = data;
		element.FileMediaType = _resources.MediaTypes.GetValueOrDefault(src);
	}

	private void LoadImage(CElement element)
	{
		if (element["src"]?.Parsed is not string src)
			return;
		SourcePos at = element["src"]!.Pos;
		if (_resources.Refused.TryGetValue(src, out var refused))
		{
			Error(at, "AXT0123", "<image src=\"" + Short(src) + "\"> is refused by the resolver: " + refused);
			return;
		}
		if (_resources.Failed.TryGetValue(src, out var failed))
		{
			Error(at, "AXT0124", "<image src=\"" + Short(src) + "\"> could not be read: " + failed);
			return;
		}
		if (!_resources.Images.TryGetValue(src, out var bytes) || bytes is not { } file)
		{
			Error(at, "AXT0122", Capitalized(_resources.SourceName) + " has no resource '" + Short(src) + "'.");
			return;
		}
		// A picture declaring one format, with data another, is an authoring mistake: the
		// decoder keys on the bytes, so the warning names the conflict and the image still
		// decodes rather than failing on what the bytes are.
		string? media = _resources.MediaTypes.GetValueOrDefault(src);
		var picture = DecodePicture(file, media, element.Kind == ElementKind.Svg, src);

		if (picture.Warning is { } warning)
			Warning(at, "AXT0125", warning);
		if (picture.Error is { } error)
		{
			Error(at, "AXT0121", error);
			return;
		}
		element.Image = picture.Image;
		element.Svg = picture.Svg;
	}

	/// <summary>Decodes a picture's bytes: an SVG drawing for an <c>svg</c> element or data
	/// that looks like one, else the first frame of a bitmap. A declared media type the data
	/// contradicts gives a warning; the data decides.</summary>
	internal static DecodedPicture DecodePicture(ReadOnlyMemory<byte> bytes, string? declared, bool svgElement, string reference)
	{
		var format = PdfImages.DetectFormat(bytes.Span);
		var name = Short(reference);
		string? warning = null;
		if (declared is not null && MediaTypeMismatch(declared, format, bytes.Span) is { } actual)
			warning = $"'{name}' says it is {declared}, but its data is {actual}. The data decides.";

		if (svgElement || format == default && LooksLikeSvg(bytes.Span))
		{
			try
			{
				return new DecodedPicture(null, SvgDocument.Parse(TemplateSources.Text(bytes.ToArray()), null), null, warning);
			}
			catch (Exception exception) when (exception is FormatException or InvalidDataException or XmlException or ArgumentException or NotSupportedException)
			{
				return new DecodedPicture(null, null, "'" + name + "' is not an SVG drawing templates can read: " + exception.Message, warning);
			}
		}

		if (format == default)
			return new DecodedPicture(null, null, "'" + name + "' is not an image format templates can read (PNG, JPEG, GIF, TIFF, WebP or SVG).", warning);
		try
		{
			var frames = PdfImages.Decode(bytes, false, null);
			return frames.Count == 0
				? new DecodedPicture(null, null, "'" + name + "' holds no image frame.", warning)
				: new DecodedPicture(frames[0], null, null, warning);
		}
		catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or ArgumentException)
		{
			return new DecodedPicture(null, null, "'" + name + "' could not be read: " + exception.Message, warning);
		}
	}

	private static string Short(string reference) => DefaultPdfFileProvider.Shorten(reference);

	private static string Capitalized(string text) => char.ToUpperInvariant(text[0]) + text[1..];

	/// <summary>The media type of the data when it differs from the declared image type, else
	/// null: common aliases of a type count as the type.</summary>
	private static string? MediaTypeMismatch(string declared, ImageFormat format, ReadOnlySpan<byte> data)
	{
		string? actual = format switch
		{
			ImageFormat.Png => "image/png",
			ImageFormat.Jpeg => "image/jpeg",
			ImageFormat.Gif => "image/gif",
			ImageFormat.Tiff => "image/tiff",
			ImageFormat.WebP => "image/webp",
			_ => LooksLikeSvg(data) ? "image/svg+xml" : null,
		};
		var normalized = declared switch
		{
			"image/jpg" or "image/pjpeg" => "image/jpeg",
			"image/tif" => "image/tiff",
			"image/svg" => "image/svg+xml",
			_ => declared,
		};
		return actual is null || normalized == actual || !normalized.StartsWith("image/", StringComparison.Ordinal) ? null : actual;
	}

	private static bool LooksLikeSvg(ReadOnlySpan<byte> data) =>
		data[..Math.Min(data.Length, 512)].IndexOf("<svg"u8) >= 0;

	/// <summary>An image or SVG drawing in block content beside text compiles as inline
	/// content, so it lines up in the text.</summary>
	private static Ctx InlinePictureContext(XElement parent, XElement child, Ctx context) =>
		context == Ctx.Blocks && child.Name is "image" or "svg" && IsTemplateNamespace(child)
			&& parent.Children.Any(c => c is XText { IsWhitespace: false })
			? Ctx.Inline
			: context;

	/// <summary>Whether the nodes hold a block, looking through loops, conditions, switches,
	/// slots and components.</summary>
	private static bool HasBlocks(IEnumerable<CNode> nodes)
	{
		foreach (var element in nodes.OfType<CElement>())
		{
			if (element.Kind is ElementKind.For or ElementKind.If or ElementKind.Else or ElementKind.ElseIf
				or ElementKind.Switch or ElementKind.Case or ElementKind.Default or ElementKind.GenderSwitch
				or ElementKind.When or ElementKind.Otherwise or ElementKind.Slot or ElementKind.Component)
			{
				if (HasBlocks(element.Children)) return true;
			}
			else if ((element.Definition.Contexts & Ctx.Inline) == 0)
				return true;
		}
		return false;
	}

	private string Allowed(Ctx context)
	{
		var names = _options.Elements.Elements.Where(d => (d.Contexts & context) != 0).Select(d => "<" + d.Name + ">").Distinct().ToList();
		return names.Count != 0 ? string.Join(", ", names) : "no elements";
	}

	private bool CheckNamespace(XElement x)
	{
		if (IsTemplateNamespace(x) || _options.Elements.PackageOf(x.Namespace) != null)
			return true;
		Error(x.Pos, "AXT0101", $"<{x.Name}> is in the namespace '{x.Namespace}'; template elements are in urn:garrarix:pdf:template:1 (xmlns=\"urn:garrarix:pdf:template:1\" on the root), and elements of other namespaces need an element package (TemplateElementRegistry.Package).");
		return false;
	}

	private static bool IsTemplateNamespace(XElement x) =>
		x.Namespace.Length == 0 || x.Namespace == "urn:garrarix:pdf:template:1";

	private bool HasFonts => _options.Fonts is not null || (_css is { FontFaces.Count: > 0 });

	private sealed record StyleClassRule(string Name, XAttr? BasedOn, List<StyleDeclaration> Declarations, List<(string Name, SourcePos Pos)> SideMargins);

	private sealed record Component(XElement Define, TemplateElementDefinition Definition, int Weight, HashSet<string> Slots);

	private sealed record SlotFill(string Component, Dictionary<string, List<XNodeBase>> Named, List<XNodeBase> Unnamed)
	{
		private readonly Dictionary<string, long> _weights = new(StringComparer.Ordinal);

		/// <summary>The weight of a slot's content, weighed once per use.</summary>
		public long Weigh(string slot, List<XNodeBase> content)
		{
			if (!_weights.TryGetValue(slot, out var weight))
			{
				weight = Compiler.Weigh(content);
				_weights[slot] = weight;
			}
			return weight;
		}
	}
}
