/*
 * Shared by all nodes of one structure tree: it hands out creation numbers and maps text nodes,
 * element references and notes to their structure elements. Register and RegisterNote keep the
 * first node for a key, whereas RegisterNoteOwner overwrites, so the last owner wins. Text nodes
 * and field specs are matched by reference identity, element references by their own equality.
 */
using System.Collections.Generic;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed class StructureTreeIndex
{
	private int _sequence;

	public bool CellParagraphs { get; init; }

	/// <summary>
	/// Post-increment, so the first call returns 0 and each later call returns one more.
	/// </summary>
	public int NextSequence() => _sequence++;

	public void Register(TextNode text, StructNode node) => _byText.TryAdd(text, node);

	public StructNode? Find(TextNode text) => _byText.GetValueOrDefault(text);

	public void Register(System.Collections.Generic.IReadOnlyList<ElementRef> refs, StructNode node)
	{
		foreach (ElementRef element in refs)
		{
			_byRef.TryAdd(element, node);
		}
	}

	public StructNode? Find(ElementRef element) => _byRef.GetValueOrDefault(element);

	/// <summary>
	/// Reference identity keeps two text nodes apart even when they compare equal.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<TextNode, StructNode> _byText =
		new(System.Collections.Generic.ReferenceEqualityComparer.Instance);

	private readonly System.Collections.Generic.Dictionary<ElementRef, StructNode> _byRef = new();

	private readonly System.Collections.Generic.Dictionary<FieldSpec, StructNode> _noteOwners =
		new(System.Collections.Generic.ReferenceEqualityComparer.Instance);

	private readonly System.Collections.Generic.Dictionary<FieldSpec, StructNode> _notes =
		new(System.Collections.Generic.ReferenceEqualityComparer.Instance);

	public void RegisterNoteOwner(FieldSpec note, StructNode owner) => _noteOwners[note] = owner;

	public StructNode? NoteOwner(FieldSpec note) => _noteOwners.GetValueOrDefault(note);

	public void RegisterNote(FieldSpec note, StructNode element) => _notes.TryAdd(note, element);

	public StructNode? FindNote(FieldSpec note) => _notes.GetValueOrDefault(note);
}
