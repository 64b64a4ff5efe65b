/*
 * Builds the tree of structure elements (tags) for a document. Child looks a child up by key and
 * adds one only when none matches, so laying out the same content twice reuses its elements. Every
 * node below the root shares the root's StructureTreeIndex, which numbers nodes in creation order
 * and records heading and caption nodes by their text. Traits follow from the role and are
 * recomputed when a node is retagged. A caption that comes before its table or figure stays
 * pending in its parent until the next Add, which either moves it into the new node or turns it
 * into a paragraph.
 */
using System.Collections.Generic;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed class StructNode
 {
	/// <summary>
	/// With up to eight children Find scans them in order; with more, it builds _byKey once, and
	/// Add and Adopt keep it current from then on.
	/// </summary>
	private const int LinearChildren = 8;

	/// <summary>
	/// Null until a Find sees more than eight children; TryAdd keeps the first child for a key that
	/// appears twice.
	/// </summary>
	private System.Collections.Generic.Dictionary<object, StructNode>? _byKey;
	private Traits _traits;
	/// <summary>
	/// The caption waiting for the next child added under this node, which decides whether it
	/// begins that child.
	/// </summary>
	private StructNode? _leadingCaption;
	/// <summary>
	/// The role, "Table" or "Figure", that a leading caption expects to begin; null once the
	/// caption is settled or retagged.
	/// </summary>
	private string? _describes;
	private InlineList<StructNode> _children;
	private InlineList<StructKid> _kids;

	public int ColSpan { get; set; } = 1;

	public int RowSpan { get; set; } = 1;

	internal int Page { get; set; } = -1;

	private StructNode(string role, StructNode? parent, object? key, StructureTreeIndex? index)
	{
		Role = role;
		Parent = parent;
		Key = key;
		Index = index;
		_traits = TraitsOf(role);
		// The shared counter starts at 0, so the root gets 0; Artifact has no index and also gets
		// 0.
		Sequence = index?.NextSequence() ?? 0;
		AfterStories = TagScope.AfterStories;
	}

	internal bool AfterStories { get; }

	internal int Sequence { get; }

	public string Role { get; private set; }

	public StructNode? Parent { get; private set; }

	public object? Key { get; }

	public int ChildCount => _children.Count;

	public StructNode ChildAt(int index) => _children[index];

	/// <summary>
	/// A new array is built on every access; ChildAt and ChildCount read children without
	/// allocating.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<StructNode> Children
	{
		get
		{
			StructNode[] all = new StructNode[_children.Count];
			for (int i = 0; i < all.Length; i++)
			{
				all[i] = _children[i];
			}
			return all;
		}
	}

	public string? Alt { get; set; }

	public string? ActualText { get; set; }

	public string? Lang { get; set; }

	public TextNode? Ref { get; set; }

	public StructNode? RefElement { get; set; }

	public string? ListNumbering { get; set; }

	public string? NoteType { get; set; }

	/// <summary>
	/// True while the caption is still a sibling of what it waits for; once moved into its holder,
	/// Parent.Role equals _describes and this turns false.
	/// </summary>
	internal bool IsLeadingCaption
		=> _describes != null && Parent?.Role != _describes;

	public StructNode? LastChild => _children.Count == 0 ? null : _children[_children.Count - 1];

	public StructNode? LinkedBy { get; set; }

	public string? Scope { get; set; }

	public bool HoldsParagraphText { get; set; }

	public bool HasAnnotation { get; set; }

	/// <summary>
	/// A Link or Annot without an annotation is written as Span under an inline parent and as Div
	/// elsewhere, so a Link inside a P with HasAnnotation false is written as Span.
	/// </summary>
	public string WrittenRole =>
		!(Role == "Link" || Role == "Annot") || HasAnnotation ? Role :
		Parent?.IsInline == true ? "Span" : "Div";

	public bool IsArtifact => ReferenceEquals(this, Artifact);

	/// <summary>
	/// One shared node marks artifacts, and IsArtifact compares references against it.
	/// </summary>
	public static StructNode Artifact { get; } = new("Artifact", null, null, null);

	public StructureTreeIndex? Index { get; }

	public bool KeepsChildren => (_traits & Traits.KeepsChildren) != 0;

	public bool IsInline => (_traits & Traits.IsInline) != 0;

	public bool HoldsContent => (_traits & Traits.HoldsContent) != 0;

	public bool IsPdf17Type => Role is "TOC" or "TOCI" or "Reference";

	public bool IsCell => (_traits & Traits.IsCell) != 0;

	internal int KidCount => _kids.Count;

	internal bool Seen { get; set; }

	internal PdfReference? Reference { get; set; }

	internal StructKid KidAt(int index) => _kids[index];

	internal void AddKid(StructKid kid) => _kids.Add(kid);

	/// <summary>
	/// Kids before start stay; the rest are replaced by the list. With five kids, start 2 and three
	/// kids passed in, the result is kids 0 and 1 followed by the three.
	/// </summary>
	internal void ReorderKids(int start, System.Collections.Generic.List<StructKid> kids)
	{
		while (_kids.Count > start)
		{
			_kids.RemoveLast();
		}
		foreach (StructKid kid in kids)
		{
			_kids.Add(kid);
		}
	}

	/// <summary>
	/// Only the root creates an index; the constructor hands it on to every child.
	/// </summary>
	public static StructNode CreateRoot(bool cellParagraphs = false) =>
		new("Document", null, null, new StructureTreeIndex { CellParagraphs = cellParagraphs });

	public StructNode Child(object key, string role)
	{
		return Find(key) ?? Add(key, role);
	}

	/// <summary>
	/// Add does not look for an existing key; with a duplicate key the dictionary keeps the first
	/// node, while the list holds both.
	/// </summary>
	public StructNode Add(object key, string role)
	{
		var node = new StructNode(role, this, key, Index);
		if (_leadingCaption is { } pending)
		{
			_leadingCaption = null;
			if (role == pending._describes && !pending.Seen && ReferenceEquals(LastChild, pending))
			{
				// Nothing came between the caption and this node: the caption begins this one.
				_children.RemoveLast();
				// The caption leaves this node's key map because it now belongs to the new node.
				_byKey?.Remove(pending.Key!);
				pending.Parent = node;
				node._children.Add(pending);
			}
			else
			{
				// Something came between them, or the node is of another kind: the caption is text.
				pending.Retag("P");
			}
		}
		_children.Add(node);
		_byKey?.TryAdd(key, node);
		// Only headings and captioned text are recorded, which lets Caption find a caption that
		// was moved into a holder.
		if (key is TextNode text && (text.HeadingLevel > 0 || text.Caption != null))
		{
			Index?.Register(text, node);
		}
		return node;
	}

	/// <summary>
	/// Unlike Add, this leaves any pending leading caption untouched.
	/// </summary>
	private void Adopt(StructNode child)
	{
		_children.Add(child);
		_byKey?.TryAdd(child.Key!, child);
	}

	public StructNode Caption(object key, CaptionKind? kind)
	{
		if (Find(key) is { } existing)
		{
			return existing;
		}
		// A caption registered earlier whose grandparent is this node was moved into a holder
		// child, so it is returned rather than created twice.
		if (key is TextNode text && Index?.Find(text) is { Parent.Parent: { } owner } reused
			&& ReferenceEquals(owner, this))
		{
			return reused;
		}
		string holder = kind == CaptionKind.Table ? "Table" : "Figure";
		// A trailing caption: when the last child is an unseen Table or Figure of the matching
		// kind with no caption yet, the caption goes inside it. A Figure followed by text with a
		// figure caption gets its Caption as a child.
		if (kind != null && LastChild is { } anchor && anchor.Role == holder && !anchor.Seen
			&& !anchor.HasCaption())
		{
			// An element existing twice (a repaginated cell) does not put two captions in.
			if (anchor.Find(key) is { } again)
			{
				return again;
			}
			var caption = new StructNode("Caption", anchor, key, Index);
			anchor.Adopt(caption);
			if (key is TextNode text2)
			{
				Index?.Register(text2, caption);
			}
			return caption;
		}
		// A caption holds nothing in a List or a Table of Contents: those stand alone.
		if (Role is "TOC" or "L" || kind == null || KeepsChildren || IsInline)
		{
			// Under a TOC or L the text keeps the Caption role; under any other of these parents
			// it becomes a P.
			return Add(key, Role is "TOC" or "L" ? "Caption" : "P");
		}
		// The element under it arrives later: the caption begins it.
		var node = Add(key, "Caption");
		node._describes = holder;
		_leadingCaption = node;
		return node;
	}

	/// <summary>
	/// Called on the caption node itself: it clears the parent's pending slot, if it still points
	/// here, before retagging.
	/// </summary>
	internal void SettleLeadingCaption()
	{
		if (IsLeadingCaption)
		{
			// The element the caption was to begin never came: it is text.
			if (Parent is { } parent && ReferenceEquals(parent._leadingCaption, this))
			{
				parent._leadingCaption = null;
			}
			Retag("P");
		}
	}

	/// <summary>
	/// Clearing _describes also makes IsLeadingCaption false, so a retagged caption is never
	/// settled again.
	/// </summary>
	private void Retag(string role)
	{
		Role = role;
		_traits = TraitsOf(role);
		_describes = null;
	}

	private bool HasCaption()
	{
		for (int i = 0; i < _children.Count; i++)
		{
			if (_children[i].Role == "Caption")
			{
				return true;
			}
		}
		return false;
	}

	private StructNode? Find(object key)
	{
		int count = _children.Count;
		if (_byKey == null)
		{
			// A node usually holds a handful of children; scanning them is cheaper
			// than building a dictionary.
			if (count <= LinearChildren)
			{
				for (int i = 0; i < count; i++)
				{
					StructNode child = _children[i];
					if (KeyEquals(child.Key, key))
					{
						return child;
					}
				}
				return null;
			}
			// The dictionary decision is made on the count when Find is called, and once built the
			// dictionary stays.
			_byKey = new System.Collections.Generic.Dictionary<object, StructNode>(count * 2);
			for (int i = 0; i < count; i++)
			{
				StructNode child = _children[i];
				_byKey.TryAdd(child.Key!, child);
			}
		}
		return _byKey.GetValueOrDefault(key);
	}

	// Reference equality is checked first, before the virtual call.
	private static bool KeyEquals(object? a, object? b) => a == b || (a != null && a.Equals(b));

	public override string ToString() => Role;

	/// <summary>
	/// Matches only two characters, so "H1" through "H9" count as headings, while "H" and "H10" do
	/// not.
	/// </summary>
	public static bool IsHeading(string role) => role.Length == 2 && role[0] == 'H' && char.IsAsciiDigit(role[1]);

	/// <summary>
	/// For example, "TD" gets HoldsContent and IsCell, "Table" gets only KeepsChildren, and "P"
	/// gets IsInline and HoldsContent.
	/// </summary>
	private static Traits TraitsOf(string role)
	{
		Traits traits = role == "Table" || role == "THead"
			|| role == "TBody" || role == "TFoot" || role == "TR"
			? Traits.KeepsChildren : Traits.None;
		if (role is "P" or "Link" or "Span" or "Annot"
			or "Lbl" or "Caption" or "Reference" || IsHeading(role))
		{
			traits |= Traits.IsInline;
		}
		if (role is not ("Document" or "Table" or "THead"
			or "TBody" or "TFoot" or "TR" or "LI"
			or "L" or "Sect" or "Part" or "TOCI"
			or "TOC" or "Div" or "FENote"))
		{
			traits |= Traits.HoldsContent;
		}
		if (role == "TH" || role == "TD")
		{
			traits |= Traits.IsCell;
		}
		return traits;
	}

	[System.Flags]
	private enum Traits
	{
		None = 0,
		KeepsChildren = 1,
		IsInline = 2,
		HoldsContent = 4,
		IsCell = 8,
	}
}
