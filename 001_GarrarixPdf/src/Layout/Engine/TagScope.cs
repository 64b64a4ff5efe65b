using System.Globalization;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// State is per thread ([ThreadStatic]), so layouts on separate threads do not share the current
/// element.
/// </summary>
internal static class TagScope
{
	[System.ThreadStatic]
	private static StructNode? _current;

	[System.ThreadStatic]
	private static bool _afterStories;

	public static StructNode? Current => _current;

	public static bool AfterStories => _afterStories;

	public static AfterStoriesScope EnterAfterStories(bool after)
	{
		bool previous = _afterStories;
		// Once set, it stays set for nested scopes. Only disposing the scope that set it restores
		// the previous value.
		_afterStories = previous || after;
		return new AfterStoriesScope(previous);
	}

	/// <summary>
	/// Each Restore must be disposed in reverse order of entry, since it puts back the node that
	/// was current before.
	/// </summary>
	public static Restore Enter(StructNode? node)
	{
		StructNode? previous = _current;
		_current = node;
		return new Restore(previous);
	}

	/// <summary>
	/// Marks what follows as an artifact where a node of the structure tree is current,
	/// and leaves it untagged where none is. The restore brings the previous node back.
	/// </summary>
	public static Restore EnterArtifact() => Enter(_current is null ? null : StructNode.Artifact);

	public static Restore Enter(Node node)
	{
		StructNode? current = _current;
		// Inside an artifact everything is artifact already.
		if (current == null || current.IsArtifact)
		{
			return new Restore(current);
		}
		if (node.IsArtifact)
		{
			return Enter(StructNode.Artifact);
		}
		// A structure hint names the path of elements the node belongs under.
		if (node.Structure is { } story && !current.IsInline)
		{
			StructNode owner = current;
			foreach (StructureStep step in story.Path)
			{
				// Child reuses an element with the same key, so nodes sharing a path share their
				// elements.
				owner = owner.Child(step.Key, step.Role);
				if (step.ListNumbering is { } numbering && owner.ListNumbering == null)
				{
					owner.ListNumbering = numbering;
				}
			}
			if (node.AltText is { } story_alt)
			{
				owner.Alt = story_alt;
			}
			if (node.ActualText is { } story_text)
			{
				owner.ActualText = story_text;
			}
			return Enter(owner);
		}
		// An untagged node leaves the current element as it is.
		if (node.NoTag)
		{
			return new Restore(current);
		}
		string? role = node switch
		{
			TextNode { HeadingLevel: > 0 } text => $"H{text.HeadingLevel.ToString(CultureInfo.InvariantCulture)}",
			TextNode { Caption: not null } => "Caption",
			TextNode => "P",
			// A leader line is an entry inside a table of contents, elsewhere a paragraph.
			LeaderNode when current.Role == "TOC" => "TOCI",
			LeaderNode => "P",
			DropCapNode => "P",
			TocNode toc => toc.Spec?.Kind == TocKind.Index ? "L" : "TOC",
			ElementNode { Element: ITextElement } => "P",
			ElementNode { Element: FormFieldElement } => "Form",
			ElementNode => "Figure",
			TableNode { Spec.IsGrid: false } => "Table",
			_ => node.AltText != null ? "Figure" : null,
		};
		if (node.Hyperlink != null && !current.IsInline)
		{
			return EnterLinked(node, current, role);
		}
		// Only a node with no role of its own that carries references can become a wrapper.
		bool referenced = role == null && node.Refs is { Count: > 0 };
		// A node that only carries references gets a Div of its own, so the references
		// have an element to point at.
		bool referenceWrapper = referenced
			&& node is not PlaceNode and not RelativeNode
			&& !current.IsInline
			&& !current.KeepsChildren
			&& current.Role is not ("L" or "TOC" or "Link");
		if (referenceWrapper)
		{
			role = "Div";
		}
		if (role == null)
		{
			return new Restore(current);
		}
		// Inside inline content only a figure opens an element of its own.
		if (current.IsInline && role != "Figure")
		{
			return new Restore(current);
		}
		// A wrapped line stays one paragraph.
		if (current.HoldsParagraphText && role == "P")
		{
			return new Restore(current);
		}
		// Text directly inside a list or a table of contents is its caption.
		if (current.Role is "TOC" or "L"
			&& node is TextNode && role != "Caption")
		{
			role = "Caption";
		}
		// Captions go through Caption so they can attach to a neighbouring table or figure.
		StructNode tag = role == "Caption"
			? current.Caption(node, (node as TextNode)?.Caption)
			: current.Child(node, role);
		// A list with no numbering of its own is written as a description list.
		if (role == "L" && tag.ListNumbering == null)
		{
			tag.ListNumbering = "Description";
		}
		if (node.AltText is { } alt)
		{
			tag.Alt = alt;
		}
		return Enter(tag);
	}

	private static Restore EnterLinked(Node node, StructNode current, string? role)
	{
		// For paragraphs, headings and captions the Link goes inside the element. For tables and
		// lists it is a sibling recorded in LinkedBy. For anything else the element goes inside
		// the Link.
		if (role == "P" || role != null && StructNode.IsHeading(role))
		{
			return Enter(current.Child(node, role).Child(LinkKey.Of(node), "Link"));
		}
		if (role == "Caption")
		{
			return Enter(current.Caption(node, (node as TextNode)?.Caption).Child(LinkKey.Of(node), "Link"));
		}
		if (role is "Table" or "L" or "TOC")
		{
			StructNode owner = current.Child(node, role);
			if (role == "L" && owner.ListNumbering == null)
			{
				owner.ListNumbering = "Description";
			}
			owner.LinkedBy = current.Child(LinkKey.Of(node), "Link");
			return Enter(owner);
		}
		StructNode link = current.Child(LinkKey.Of(node), "Link");
		if (role == null)
		{
			return Enter(link);
		}
		StructNode element = link.Child(node, role);
		if (node.AltText is { } alt)
		{
			element.Alt = alt;
		}
		return Enter(element);
	}

	/// <summary>
	/// The artifact node to mark decoration with, or null where nothing is tagged.
	/// </summary>
	public static StructNode? Decoration => _current != null ? StructNode.Artifact : null;

	public static Restore EnterChild(object key, string role)
	{
		StructNode? current = _current;
		if (current == null || current.IsArtifact)
		{
			// A default Restore has _active false, so disposing it leaves the current node
			// unchanged.
			return default;
		}
		return Enter(current.Child(key, role));
	}

	public readonly struct AfterStoriesScope : System.IDisposable
	{
		readonly bool _previous; public AfterStoriesScope(bool previous) { _previous = previous; }

		public void Dispose() => _afterStories = _previous;
	}

	public readonly struct Restore : System.IDisposable
	{
		private readonly StructNode? _previous;
		/// <summary>
		/// Without this flag, a default Restore would reset the current node to null on Dispose.
		/// </summary>
		private readonly bool _active;

		public Restore(StructNode? previous)
		{
			_previous = previous;
			_active = true;
		}

		public void Dispose()
		{
			if (_active)
			{
				_current = _previous;
			}
		}
	}
}
