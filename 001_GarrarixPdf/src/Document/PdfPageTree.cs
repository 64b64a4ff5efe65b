/*
 * Reads a document's page tree into a flat page list and writes it back as one level under a
 * single Pages node. Load walks the tree depth-first with an explicit stack, gathering pages in
 * document order and the object numbers of interior nodes. It also reports whether the tree was
 * already canonical, meaning each part was linked, typed and counted consistently. Write copies
 * inherited attributes onto the pages, rebuilds Kids and Count, and removes the object numbers it
 * is given.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

internal static class PdfPageTree
{
	public static (List<PdfPage> Pages, List<int> InteriorNumbers, bool Canonical) Load(
		PdfDocument document)
	{
		PdfFile file = document.File;
		List<PdfPage> pages = [];
		List<int> nodes = [];
		if (file.Catalog[PdfName.Pages] is not PdfReference root
			|| root.Resolve() is not PdfDictionary rootDictionary)
		{
			return (pages, nodes, true);
		}
		bool canonical = !rootDictionary.ContainsKey(PdfName.Parent);
		// Reference equality makes a cycle or a shared subtree be visited once only, and a revisit
		// marks the tree as not canonical.
		HashSet<PdfDictionary> visited = new(ReferenceEqualityComparer.Instance);
		List<PdfDictionary> interior = [];
		// Loading stops, non-canonically, once the page count reaches the file's object limit (at
		// least 1).
		int maximumPages = Math.Max(1, document.File.Limits.MaxObjects);
		Stack<(PdfObject? Node, int Depth, PdfDictionary? Parent)> pending = new();
		pending.Push((root as PdfObject, 0, null));
		while (pending.Count > 0)
		{
			(PdfObject? nodeObject, int depth, PdfDictionary? expectedParent) = pending.Pop();
			if (nodeObject?.Resolve() is not PdfDictionary node || !visited.Add(node))
			{
				canonical = false;
				continue;
			}
			if (expectedParent != null && (nodeObject is not PdfReference
				|| node.GetDictionary(PdfName.Parent) != expectedParent))
			{
				canonical = false;
			}
			PdfArray? kids = node.GetArray(PdfName.Kids);
			// A node is a page if it is typed Page, or if it has no Kids and is not typed Pages.
			if (Cos.IsType(node, PdfName.Page) || (kids == null && !Cos.IsType(node, PdfName.Pages)))
			{
				if (pages.Count >= maximumPages)
				{
					canonical = false;
					break;
				}
				if (!Cos.IsType(node, PdfName.Page) || expectedParent == null)
				{
					canonical = false;
				}
				// A page held directly rather than by reference is registered as a new object so
				// that it has a reference.
				PdfReference pageReference = nodeObject as PdfReference
					?? file.Objects.Add(node);
				pages.Add(new PdfPage(document, node, pageReference));
				continue;
			}
			if (nodeObject is PdfReference nodeReference && nodeObject != root && depth > 0)
			{
				nodes.Add(nodeReference.Id.Number);
				interior.Add(node);
			}
			// Nodes at depth 64 or more are not descended into. A node without Kids keeps the tree
			// canonical only below the root.
			if (kids == null || depth >= 64)
			{
				canonical &= kids == null && depth > 0;
				continue;
			}
			// Kids are pushed in reverse so that the stack pops them in array order.
			for (int index = kids.Count - 1; index >= 0; index--)
			{
				pending.Push((kids[index], depth + 1, node));
			}
		}
		if (canonical && !CountsMatch(rootDictionary, pages.Count, interior))
		{
			canonical = false;
		}
		return (pages, nodes, canonical);
	}

	public static void Write(
		PdfDocument document,
		IReadOnlyList<PdfPage> pages,
		IEnumerable<int> obsoleteNodes)
	{
		PdfFile file = document.File;
		// Inherited values are copied while the old Parent chain is still intact, before the
		// Parent entries are reset below. Directly held resource dictionaries go through
		// PdfPage.ShallowCopy, while referenced ones are shared as they are.
		foreach (PdfPage page in pages)
		{
			foreach (PdfName key in DocumentNames.Inheritable)
			{
				if (!page.Dictionary.ContainsKey(key)
					&& Cos.Inherited(page.Dictionary, key) is { } inherited)
				{
					page.Dictionary[key] = key.Equals(PdfName.Resources)
						&& inherited.Resolve() is PdfDictionary { } resources
							&& inherited is not PdfReference
						? PdfPage.ShallowCopy(resources)
						: inherited;
				}
			}
		}
		PdfReference pagesReference;
		PdfDictionary pagesDictionary;
		// The existing root is reused unless the catalog points straight at one of the pages.
		if (file.Catalog[PdfName.Pages] is PdfReference root
			&& root.Resolve() is PdfDictionary existingRoot
			&& !pages.Any(page => ReferenceEquals(page.Dictionary, existingRoot)))
		{
			pagesReference = root;
			pagesDictionary = existingRoot;
		}
		else
		{
			pagesDictionary = new PdfDictionary
			{
				{ PdfName.Type, PdfName.Pages },
			};
			pagesReference = file.Objects.Add(pagesDictionary);
			file.Catalog[PdfName.Pages] = pagesReference;
		}
		PdfArray kids = [];
		foreach (PdfPage page in pages)
		{
			if (!Cos.IsType(page.Dictionary, PdfName.Page))
			{
				page.Dictionary[PdfName.Type] = PdfName.Page;
			}
			page.Dictionary[PdfName.Parent] = pagesReference;
			kids.Add(page.Reference);
		}
		pagesDictionary[PdfName.Type] = PdfName.Pages;
		pagesDictionary[PdfName.Kids] = kids;
		pagesDictionary[PdfName.Count] = PdfInteger.Of(pages.Count);
		pagesDictionary.Remove(PdfName.Parent);
		foreach (int obsoleteNode in obsoleteNodes)
		{
			if (obsoleteNode != pagesReference.Id.Number)
			{
				file.Objects.Remove(obsoleteNode);
			}
		}
	}

	private static bool CountsMatch(PdfDictionary root, int pageCount, List<PdfDictionary> nodes)
	{
		if (root.Get(PdfName.Count)?.Resolve() is not PdfInteger count || count.Value != pageCount)
		{
			return false;
		}
		if (nodes.Count == 0)
		{
			return true;
		}
		// Each non-interior child adds one to its node and to every interior ancestor reached
		// through Parent; the walk stops at the root, which is not in the map. For example, A with
		// kids [p1, B] and B with kids [p2, p3] gives A 3 and B 2.
		Dictionary<PdfDictionary, long> counted = new(ReferenceEqualityComparer.Instance);
		foreach (PdfDictionary node in nodes)
		{
			counted[node] = 0;
		}
		foreach (PdfDictionary node in nodes)
		{
			foreach (PdfObject child in node.GetArray(PdfName.Kids) ?? new PdfArray())
			{
				if (child.Resolve() is not PdfDictionary childNode || counted.ContainsKey(childNode))
				{
					continue;
				}
				for (PdfDictionary? ancestor = node;
					ancestor != null && counted.ContainsKey(ancestor);
					ancestor = ancestor.GetDictionary(PdfName.Parent))
				{
					counted[ancestor]++;
				}
			}
		}
		foreach ((PdfDictionary node, long expected) in counted)
		{
			if (node.Get(PdfName.Count)?.Resolve() is not PdfInteger nodeCount
				|| nodeCount.Value != expected)
			{
				return false;
			}
		}
		return true;
	}
}
