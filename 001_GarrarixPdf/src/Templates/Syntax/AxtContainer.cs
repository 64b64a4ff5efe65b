namespace Garrarix.Pdf.Templates.Syntax;

using System.Text;

/// <summary>
/// An AXT node that has other nodes — the root element, an element, or a document.
/// </summary>
public abstract class AxtContainer : AxtNode {
	private readonly List<AxtNode> _nodes = [];

	private protected AxtContainer() { }

	/// <summary>The child nodes. The list is readable; change it through the members that change the tree.</summary>
	public IReadOnlyList<AxtNode> Nodes => _nodes;

	/// <summary>The child elements.</summary>
	public IEnumerable<AxtElement> Elements() => _nodes.OfType<AxtElement>();

	/// <summary>The child elements with a given name.</summary>
	public IEnumerable<AxtElement> Elements(string name) => _nodes.OfType<AxtElement>().Where(e => e.Name == name);

	/// <summary>The elements at any depth below this one, in document order, parents first.</summary>
	public IEnumerable<AxtElement> Descendants() {
		// An explicit stack instead of recursion, so deep trees cannot overflow the call stack.
		var stack = new Stack<(AxtContainer node, int at)>();
		stack.Push((this, 0));
		while (stack.Count > 0) {
			var (node, at) = stack.Pop();
			if (at >= node._nodes.Count) continue;
			// The parent's next position is pushed below the child, so the child's sub-tree comes
			// out first, in document order.
			stack.Push((node, at + 1));
			if (node._nodes[at] is AxtElement element) {
				yield return element;
				stack.Push((element, 0));
			}
		}
	}

	/// <summary>Appends a node at the end.</summary>
	public void Add(AxtNode node) {
		ArgumentNullException.ThrowIfNull(node);
		// Add and Insert place the node as it is; unlike AddBeforeSelf and AddAfterSelf they add
		// no line break or indent.
		InsertCore(_nodes.Count, node);
	}

	/// <summary>Inserts a node among the children — before the node that is at <paramref name="index"/>, or at the end.</summary>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is negative or after the last node.</exception>
	public void Insert(int index, AxtNode node) {
		ArgumentNullException.ThrowIfNull(node);
		ArgumentOutOfRangeException.ThrowIfNegative(index);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(index, _nodes.Count);
		InsertCore(index, node);
	}

	internal int IndexOf(AxtNode node) {
		// Compared by reference and scanned linearly, so Index costs time in proportion to the
		// number of siblings.
		for (int i = 0; i < _nodes.Count; i++) if (ReferenceEquals(_nodes[i], node)) return i;
		return -1;
	}

	/// <summary>Inserts a node after the checks and marks a document changed.</summary>
	internal virtual void InsertCore(int index, AxtNode node) {
		// Checks run before the list changes, so a refused node leaves the tree as it was.
		CheckInsert(index, node);
		_nodes.Insert(index, node);
		node.Parent = this;
		Changed();
	}

	/// <summary>Puts a node back after a move failed later — the node's own state need not be reset.</summary>
	internal void Restore(int index, AxtNode node) {
		_nodes.Insert(index, node);
		node.Parent = this;
		Changed();
	}

	internal virtual void CheckInsert(int index, AxtNode node) {
		if (node.Parent is not null) throw new InvalidOperationException("The node is already in a tree; remove it first.");
		if (node is AxtDocument) throw new InvalidOperationException("A document cannot be inside another node.");
		for (AxtNode? up = this; up is not null; up = up.Parent) {
			if (ReferenceEquals(up, node)) throw new InvalidOperationException("A node cannot be inside itself.");
		}
	}

	internal sealed override void Write(StringBuilder text) {
		WriteOpen(text);
		// Same stack walk as Descendants; a container's close is written once its children are
		// exhausted.
		var stack = new Stack<(AxtContainer node, int next)>();
		stack.Push((this, 0));
		while (stack.Count > 0) {
			var (node, next) = stack.Pop();
			if (next >= node._nodes.Count) { node.WriteClose(text); continue; }
			stack.Push((node, next + 1));
			if (node._nodes[next] is AxtContainer child) { child.WriteOpen(text); stack.Push((child, 0)); }
			else node._nodes[next].Write(text);
		}
	}

	// A node that is parsed is put directly into the list — the text was read as it is, and every element is
	// checked against the limits before it gets here.
	internal void RemoveAtCore(int index) { _nodes.RemoveAt(index); Changed(); }

	/// <summary>
	/// No Changed() here: filling the tree while parsing is not an edit.
	/// </summary>
	internal void AddParsed(AxtNode node) { _nodes.Add(node); node.Parent = this; }

	// The white space of the line the child at `index` is on, when that child is the node that follows a line
	// break — the white space of a tag is the line it is on, so a node added before/after it goes on its own
	// line, indented like it.
	internal string? IndentBefore(int index) =>
		index > 0 && _nodes[index] is not AxtText && _nodes[index - 1] is AxtText t && t.IsLineBreak
			? AxtText.LastLine(t.RawText)
			: null;

	internal abstract void WriteOpen(StringBuilder text);

	internal abstract void WriteClose(StringBuilder text);
}
