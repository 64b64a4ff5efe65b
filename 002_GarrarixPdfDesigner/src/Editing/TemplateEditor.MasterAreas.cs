using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

using Garrarix.Pdf.Templates.Syntax;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Text editor over the template: block operations act on the node graph
/// – a unit's nodes are its child elements.
/// </summary>
public sealed partial class TemplateEditor {
	/// <summary>
	/// Adds a header, footer, background or foreground area to a master,
	/// filled with the given markup (an empty text for a header or footer
	/// when none is given), at its place in schema order.
	/// </summary>
	AxtElement AddArea(AxtElement master, MasterArea area, MasterPages pages, IReadOnlyList<string>? markup = null) {
		// Without markup, a header or footer gets one empty text element, while a background or
		// foreground stays empty.
		string newline = NewlineOf();
		string element = AreaElementName(area);
		bool page = area is MasterArea.Header or MasterArea.Footer;
		string? pageAttribute = page ? PagesValue(pages) : null;
		IReadOnlyList<string> components = markup ?? (page ? ["<text></text>"] : []);
		// Match the indentation the new master's siblings already carry –
		// a template.axt may stay unformatted by hand however it likes.
		AxtElement? sibling = master.Elements().FirstOrDefault();
		string outer = sibling is not null ? IndentOf(sibling)
			: IndentOf(master) + IndentStep(master);
		// The child level adds one tab when the outer indent starts with a tab, else two spaces.
		// For example, two tabs become three and four spaces become six.
		string childIndent = outer + (outer.Length > 0 && outer[0] == '\t' ? "\t" : "  ");
		AxtElement fresh = AxtElement.Parse(
			"<" + element + (pageAttribute is null ? string.Empty : " page=\"" + pageAttribute + "\"") + ">" +
			(components.Count == 0 ? string.Empty :
				string.Concat(components.Select(markup =>
					newline + childIndent + Reindent(Dedent(markup, string.Empty), childIndent, newline))) +
				newline + outer) +
			"</" + element + ">", Limits);
		// Schema order inside a master: header, footer, background,
		// foreground – so insert after the last existing component.
		var order = Array.IndexOf(["header", "footer", "background", "foreground"], element);
		// Only components ranked at or before the new one count. So a footer lands after an
		// existing header but ahead of a background.
		AxtElement? last = master.Elements().LastOrDefault(e =>
			Array.IndexOf(["header", "footer", "background", "foreground"], e.LocalName) is var i && i >= 0 && i <= order);
		if (last is not null) last.AddAfterSelf(fresh);
		else {
			// When nothing ranks earlier, the new area goes first, ahead of every existing child.
			AxtElement? first = master.Elements().FirstOrDefault();
			if (first is not null) first.AddBeforeSelf(fresh);
			else master.AppendChild(fresh);
		}
		return fresh;
	}

	/// <summary>
	/// A generated name free of every master name already in use. A
	/// <paramref name="stem"/> ending in <c>-copy-</c> is tried bare first
	/// (without its last dash), then numbered from 2; any other stem is
	/// numbered from 2.
	/// </summary>
	string UniqueName(string stem) {
		var taken = new HashSet<string>(MasterNames(), StringComparer.Ordinal);
		// For example, "a-copy-" yields "a-copy", then "a-copy-2", "a-copy-3", and "base" yields
		// "base2", "base3". The taken set is finite, so the loop ends.
		for (var i = stem.EndsWith("-copy-", StringComparison.Ordinal) ? 1 : 2; ; i++) {
			string candidate = stem.EndsWith("-copy-", StringComparison.Ordinal) ? i == 1 ? stem[..^1] : $"{stem}{i}" : $"{stem}{i}";
			if (!taken.Contains(candidate)) return candidate;
		}
	}

	/// <summary>
	/// Every master name anything points at: a flow's master, a page
	/// section's master, and <c>page``-break</c>'s override.
	/// </summary>
	IEnumerable<string?> MasterUsers() => Sections()
		.Where(s => !s.IsFixedPage || s.Master is not null)
		.Select(s => s.Master);

	/// <summary>
	/// Every element that can point at a master: each unit, and the page
	/// breaks inside any unit but a fixed page.
	/// </summary>
	IEnumerable<AxtElement> MasterReferences() {
		foreach (AxtElement unit in PageUnits()) {
			yield return unit;
			if (unit.LocalName is not "page")
				foreach (AxtElement descendant in unit.Descendants().Where(d => d.LocalName is "page-break"))
					yield return descendant;
		}
	}

	static bool IsBand(AxtElement element) => element.LocalName is "header" or "footer";

	[GeneratedRegex("^[A-Za-z][A-Za-z0-9_.-]*$", RegexOptions.CultureInvariant)]
	private static partial Regex MasterNamePattern();
}
