using System;
using System.Collections.Generic;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Maps every marked-content run in the document to the role and language its
/// structure element gives it.
/// A tagged PDF is a tree, not a stream in reading order: <c>MCID</c> numbers
/// are scoped to a <em>page</em> (or to a form XObject), so the same number
/// appears many times in a document. Nothing but the tree says which element a
/// given glyph belongs to.
/// </summary>
internal sealed class StructureMap
{
	private const int MaxNodes = 2_000_000;
	private const int MaxDepth = 256;

	/// <summary>
	/// Keyed by object identity because MCIDs repeat across pages and form XObjects; the owner is
	/// the form stream when there is one, otherwise the page.
	/// </summary>
	private readonly Dictionary<PdfObject, Dictionary<int, StructInfo>> _byOwner = new(ReferenceEqualityComparer.Instance);
	/// <summary>
	/// Per page, the runs in the order the tree walk first reached them, which is the tagged
	/// reading order.
	/// </summary>
	private readonly Dictionary<PdfDictionary, List<(PdfStream? Stream, int Mcid)>> _order = new(ReferenceEqualityComparer.Instance);

	public int Headings { get; private set; }
	public int Notes { get; private set; }
	public bool IsEmpty => _byOwner.Count == 0;

	public static StructureMap Build(PdfDictionary catalog)
	{
		var map = new StructureMap();
		if (catalog.GetDictionary(PdfName.Of("StructTreeRoot")) is not { } root)
			return map;

		var roles = root.GetDictionary(PdfName.Of("RoleMap"));
		var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
		var stack = new Stack<(PdfObject? Node, TextRole Role, string? Language, PdfDictionary? Page, int Depth)>();
		stack.Push((root.Get(PdfName.Of("K")), TextRole.None, null, null, 0));
		int nodes = 0;

		// Every pop counts, skipped ones included, so a huge or looping tree stops after MaxNodes.
		while (stack.Count > 0 && nodes++ < MaxNodes)
		{
			var (node, role, language, page, depth) = stack.Pop();
			if (depth > MaxDepth) continue;
			node = node?.Resolve();

			switch (node)
			{
				// A bare integer kid is an MCID on the page inherited from the nearest ancestor
				// with Pg; without a page it cannot be placed.
				case PdfInteger i when page is not null:
					if (i.Value is >= 0 and <= int.MaxValue)
						map.Add(page, null, (int)i.Value, role, language);
					break;

				case PdfArray array:
					if (!seen.Add(array)) break;
					// Pushed in reverse so children pop in array order, keeping Order in reading
					// order.
					for (int i = array.Count - 1; i >= 0; i--)
						stack.Push((array[i], role, language, page, depth + 1));
					break;

				case PdfDictionary el:
					if (el.Get(PdfName.Type) is PdfName tn && tn.ToString() == "MCR")
					{
						if (el.Get(PdfName.Of("MCID")) is PdfInteger mi && mi.Value is >= 0 and <= int.MaxValue)
						{
							// With Stm the id is scoped to that form stream, so it is stored under
							// the stream.
							var stm = el.Get(PdfName.Of("Stm"))?.Resolve() as PdfStream;
							var mcrPage = el.GetDictionary(PdfName.Of("Pg")) ?? page;
							if (stm is not null || mcrPage is not null)
								map.Add(mcrPage!, stm, (int)mi.Value, role, language);
						}
						break;
					}
					if (!el.ContainsKey(PdfName.Of("S")) || !seen.Add(el)) break;

					string s = Standard(PdfReportBuilder.Name(el.Get(PdfName.Of("S"))), roles);
					// Roles accumulate down the tree: a heading inside a table cell carries both
					// Heading and Table.
					var childRole = role | s switch
					{
						"H" or "H1" or "H2" or "H3" or "H4" or "H5" or "H6" => TextRole.Heading,
						"Note" or "FENote" => TextRole.Footnote,
						"TR" or "TH" or "TD" or "Table" or "THead" or "TBody" or "TFoot" => TextRole.Table,
						"Artifact" => TextRole.Artifact,
						_ => TextRole.None
					};
					if (s is "H" or "H1" or "H2" or "H3" or "H4" or "H5" or "H6") map.Headings++;
					else if (s is "Note" or "FENote") map.Notes++;

					var childLang = (el.Get(PdfName.Of("Lang"))?.Resolve() as PdfString)?.ToText() ?? language;
					var childPage = el.GetDictionary(PdfName.Of("Pg")) ?? page;
					stack.Push((el.Get(PdfName.Of("K")), childRole, childLang, childPage, depth + 1));
					break;
			}
		}
		return map;
	}

	/// <summary>
	/// Resolves a (possibly custom) structure type through <c>RoleMap</c> to the
	/// standard tag it stands for. The chain is bounded to eight hops and stops
	/// at a name that maps to itself: <c>RoleMap</c> may be adversarial.
	/// </summary>
	private static string Standard(string? type, PdfDictionary? roles)
	{
		for (int hop = 0; hop < 8 && type is not null; hop++)
		{
			if (roles?.Get(PdfName.Of(type))?.Resolve() is not PdfName mapped || mapped.ToString() == type)
				break;
			type = mapped.ToString();
		}
		return type!;
	}

	private void Add(PdfDictionary page, PdfStream? stream, int mcid, TextRole role, string? language)
	{
		var owner = (PdfObject?)stream ?? page!;
		if (!_byOwner.TryGetValue(owner, out var perOwner)) _byOwner[owner] = perOwner = new();
		// The first element to claim an id keeps it; a later duplicate neither overwrites it nor
		// appears again in Order.
		if (perOwner.TryAdd(mcid, new StructInfo(role, language)) && page is not null)
		{
			if (!_order.TryGetValue(page, out var order)) _order[page] = order = new();
			order.Add((stream, mcid));
		}
	}

	public bool TryGet(PdfDictionary? page, PdfStream? stream, int mcid, out StructInfo info)
	{
		info = default;
		return _byOwner.TryGetValue(stream ?? (PdfObject?)page!, out var m) && m.TryGetValue(mcid, out info);
	}

	public IReadOnlyList<(PdfStream? Stream, int Mcid)> Order(PdfDictionary page)
		=> _order.TryGetValue(page, out var list) ? list : Array.Empty<(PdfStream?, int)>();
}
