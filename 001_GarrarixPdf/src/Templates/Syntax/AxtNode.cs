namespace Garrarix.Pdf.Templates.Syntax;

using System.Text;

/// <summary>
/// One node of an AXT tree.
/// </summary>
public abstract class AxtNode {
	/// <summary>
	/// Used only when the node is not in a document; containers write their sub-tree without
	/// recursion.
	/// </summary>
	internal abstract void Write(StringBuilder text);

	/// <summary>
	/// Only types in this assembly can derive, so the parser and the tree know every kind of node.
	/// </summary>
	private protected AxtNode() { }

	/// <summary>The parent node, or null for a document, and for a node that is not in a tree.</summary>
	public AxtContainer? Parent { get; internal set; }

	/// <summary>The document the node belongs to, or null if the node is not in one.</summary>
	public AxtDocument? Document {
		get {
			AxtNode? node = this;
			while (node.Parent is { } up) node = up;
			return node as AxtDocument;
		}
	}

	/// <summary>The position among its parent's nodes, or -1 for a node that is not in a tree.</summary>
	public int Index => Parent is { } parent ? parent.IndexOf(this) : -1;

	/// <summary>The node just before this one in its parent, or null.</summary>
	public AxtNode? PreviousSibling {
		get {
			int i;
			// `i` is only assigned when there is a parent; index 0 has no previous sibling.
			return Parent is { } parent && (i = Index) > 0 ? parent.Nodes[i - 1] : null;
		}
	}

	/// <summary>The node just after this one in its parent, or null.</summary>
	public AxtNode? NextSibling {
		get {
			var parent = Parent;
			int i = Index;
			return parent is not null && i is >= 0 && i + 1 < parent.Nodes.Count ? parent.Nodes[i + 1] : null;
		}
	}

	/// <summary>The text of the node and, for an element, of its whole sub-tree, in the original order.</summary>
	/// <remarks>
	/// Where the node lives in a document, this is a slice of that document’s <see cref="AxtDocument.Text"/>. The
	/// slice is over the <b>last output</b> of the document — after an edit it is the text the nodes have
	/// <i>now</i>, computed when this property is read.
	/// </remarks>
	/// <exception cref="InvalidOperationException">The node is not in a document.</exception>
	public AxtSpan Span => RequireDocument().SpanOf(SpanStart, SpanEnd);

	// Where the node was read from — only meaningful, and only read, in a document.

	internal int SpanStart { get; set; }

	internal int SpanEnd { get; set; }

	/// <summary>
	/// Removes the node from its parent, together with a line break that the node alone had on its own line —
	/// so removing an element leaves the line it was on as it was before the element, not an empty line.
	/// </summary>
	public void Remove() => Remove(keepWhitespace: false);

	/// <summary>Removes the node from its parent — with <paramref name="keepWhitespace"/>, without anything else.</summary>
	public void Remove(bool keepWhitespace) {
		var parent = Parent ?? throw new InvalidOperationException("The node is not in a document or element.");
		int at = parent.IndexOf(this);
		// Only a non-text node takes the line break before it; removing a text node removes just
		// that text.
		if (!keepWhitespace && this is not AxtText && at > 0 && parent.Nodes[at - 1] is AxtText t && t.IsLineBreak) {
			parent.RemoveAtCore(at - 1);
			// RemoveAtCore does not reset Parent, so the removed line break is detached here.
			t.Parent = null;
			at--;
		}
		parent.RemoveAtCore(at);
		Parent = null;
	}

	/// <summary>Adds <paramref name="node"/> before this one — on a line of its own, indented like this one.</summary>
	/// <remarks>A text node is inserted as it is, so the text is exactly what was asked.</remarks>
	public void AddBeforeSelf(AxtNode node) {
		ArgumentNullException.ThrowIfNull(node);
		var parent = Parent ?? throw new InvalidOperationException("The node is not in a document or element.");
		int at = parent.IndexOf(this);
		// The indent is read before inserting, while `at` still points at this node and its
		// preceding line break.
		string? indent = node is not AxtText ? parent.IndentBefore(at) : null;
		parent.CheckInsert(at, node);
		parent.InsertCore(at, node);
		// The copied whitespace goes between the new node and this one, so this node stays on a
		// line of its own with its indent.
		if (indent is not null) parent.InsertCore(at + 1, AxtText.Raw(indent));
	}

	/// <summary>Adds <paramref name="node"/> after this one — on a line of its own, indented like this one.</summary>
	/// <remarks>A text node is inserted as it is, so the text is exactly what was asked.</remarks>
	public void AddAfterSelf(AxtNode node) {
		ArgumentNullException.ThrowIfNull(node);
		var parent = Parent ?? throw new InvalidOperationException("The node is not in a document or element.");
		int at = parent.IndexOf(this);
		string? indent = node is not AxtText ? parent.IndentBefore(at) : null;
		// The check uses the index the node will finally have and runs before any insert, so a
		// refused node leaves no stray whitespace behind.
		parent.CheckInsert(at + (indent is null ? 1 : 2), node);
		// Example: [break, this] with at = 1 becomes [break, this, indent, node].
		if (indent is not null) { parent.InsertCore(at + 1, AxtText.Raw(indent)); at++; }
		parent.InsertCore(at + 1, node);
	}

	/// <summary>Moves this node, with the whitespace of its tag, to just before <paramref name="reference"/>.</summary>
	/// <remarks>The node's own text is kept as it is — a moved node keeps its original text, and inserting takes nothing away.</remarks>
	public void MoveBefore(AxtNode reference) {
		ArgumentNullException.ThrowIfNull(reference);
		// Moving into this node or its sub-tree would make a cycle, so it is refused before
		// anything is removed.
		RequireOutside(reference);
		if (reference.Parent is null) throw new InvalidOperationException("The node to move to is not in a document or element.");
		Move(reference, () => reference.AddBeforeSelf(this));
	}

	/// <summary>Moves this node, with the whitespace of its tag, to just after <paramref name="reference"/>.</summary>
	/// <remarks>The node's own text is kept as it is — a moved node keeps its original text.</remarks>
	public void MoveAfter(AxtNode reference) {
		ArgumentNullException.ThrowIfNull(reference);
		RequireOutside(reference);
		if (reference.Parent is null) throw new InvalidOperationException("The node to move to is not in a document or element.");
		Move(reference, () => reference.AddAfterSelf(this));
	}

	/// <summary>Moves this node, with the whitespace of its tag, to the end of <paramref name="parent"/>.</summary>
	/// <remarks>The node's own text is kept as it is — a moved node keeps its original text.</remarks>
	public void MoveTo(AxtElement parent) {
		ArgumentNullException.ThrowIfNull(parent);
		RequireOutside(parent);
		Move(null, () => parent.AppendChild(this));
	}

	/// <summary>The AXT text of the node — a copy that is readable long-term.</summary>
	/// <remarks>
	/// In a document it is <c>Document.Text</c> — the last output of the document — cut down to this node.
	/// Outside one it is the node written from its parts, which keeps the names and values it has <i>now</i>
	/// (but not the blank lines and the layout the parts do not hold).
	/// </remarks>
	public override string ToString() {
		// SpanStart and SpanEnd are read only after Layout(), as for Span.
		if (Document is { } document) {
			string text = document.Layout().Text;
			return text[SpanStart..SpanEnd];
		}
		var full = new StringBuilder();
		Write(full);
		return full.ToString();
	}

	/// <summary>
	/// Does nothing for a node outside a document.
	/// </summary>
	private protected void Changed() => Document?.Invalidate();

	private AxtDocument RequireDocument() => (Document
		?? throw new InvalidOperationException("The node is not in a document, so it has no span.")).Layout();

	private void Move(AxtNode? reference, Action insert) {
		var parent = Parent ?? throw new InvalidOperationException("The node is not in a document or element.");
		int at = parent.IndexOf(this);
		// The line break just before the node is removed with it — unless there is none, or it is the node
		// to move to.
		AxtText? previous = this is not AxtText && at > 0 && parent.Nodes[at - 1] is AxtText t && t.IsLineBreak ? t : null;
		bool alone = previous is null || ReferenceEquals(previous, reference);
		// The node is removed first because CheckInsert refuses a node that still has a parent.
		Remove(keepWhitespace: alone);
		try {
			insert();
		}
		catch {
			// The node is put back only if the insert failed before placing it; Restore skips the
			// checks, since the node was there a moment ago.
			if (Parent is null) {
				if (alone) parent.Restore(at, this);
				else { parent.Restore(at - 1, previous!); parent.Restore(at, this); }
			}
			throw;
		}
	}

	private void RequireOutside(AxtNode node) {
		for (AxtNode? up = node; up is not null; up = up.Parent) {
			if (ReferenceEquals(up, this)) throw new InvalidOperationException("A node cannot move into itself.");
		}
	}
}
