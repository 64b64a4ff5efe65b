/*
 * Defines the layout tree's abstract node and a few small value types used by layout. Node keeps
 * rarely used settings (transform, scene, opacity, layer, link data, alt and actual text,
 * structure hint, margins) in one lazily created Rare object, so a plain node carries only a null
 * reference. Each setter creates that object only when storing a non-default value, and
 * PaintsAsGroup reads the same storage. TextNode joins styled spans into one paragraph with
 * heading, contents and caption details. SideStyles and Insets are per-side values that merge or
 * grow side by side.
 */
namespace Garrarix.Pdf.Layout.Engine;

using System.Buffers;
using Garrarix.Pdf.Graphics;

/// <summary>One laid-out item in the layout tree.</summary>
abstract class Node
{
	/// <summary>
	/// Stays null until some property is set to a non-null value or opacity is set below 1; until
	/// then getters return null, or 1 for opacity.
	/// </summary>
	Rare? _rare;

	public abstract string Describe();

	/// <summary>Stable element refs attached to this node.</summary>
	public List<ElementRef>? Refs { get; set; }

	private sealed class Rare
	{
		public BlockMargins? Margins { get; set; }
		public TransformSpec? Transform { get; set; }
		public SceneSpec? Scene { get; set; }
		public string? AltText { get; set; }
		public string? ActualText { get; set; }
		public LinkSpec? Hyperlink { get; set; }
		public StructureHint? Structure { get; set; }
		public string? Layer { get; set; }
		public List<AreaLink>? AreaLinks { get; set; }
		public double Opacity { get; set; } = 1;
	}

	public TransformSpec? Transform
	{
		get => _rare?.Transform;
		set
		{
			// Setting null while nothing is stored allocates nothing. Once Rare exists, null is
			// written through so an earlier value is cleared.
			if (value is not null || _rare is not null)
			{
				(_rare ??= new()).Transform = value;
			}
		}
	}

	public double PaintOpacity
	{
		get => _rare?.Opacity ?? 1;
		set
		{
			// Only values below 1 create Rare; for example, setting 0.5 and then 1 stores 1, so
			// the node no longer counts as an opacity group.
			if (value < 1 || _rare is not null)
			{
				(_rare ??= new()).Opacity = value;
			}
		}
	}

	public bool PaintsAsGroup
	{
		get
		{
			// Only transform, scene, opacity below 1 or a layer make a group; hyperlink, alt text,
			// structure and margins do not.
			var rare = _rare; return rare is not null
					&& (rare.Transform is not null || rare.Scene is not null || rare.Opacity < 1 || rare.Layer is not null);
		}
	}

	public string? Layer
	{
		get => _rare?.Layer;
		set
		{
			if (value is not null || _rare is not null)
			{
				(_rare ??= new()).Layer = value;
			}
		}
	}

	public SceneSpec? Scene
	{
		get => _rare?.Scene;
		set
		{
			if (value is not null || _rare is not null)
			{
				(_rare ??= new()).Scene = value;
			}
		}
	}

	public string? AltText
	{
		get => _rare?.AltText;
		set
		{
			if (value is not null || _rare is not null)
			{
				(_rare ??= new()).AltText = value;
			}
		}
	}

	public string? ActualText
	{
		get => _rare?.ActualText;
		set
		{
			if (value is not null || _rare is not null)
			{
				(_rare ??= new()).ActualText = value;
			}
		}
	}

	public bool IsArtifact { get; set; }

	public bool NoTag { get; init; }

	public LinkSpec? Hyperlink
	{
		get => _rare?.Hyperlink;
		set
		{
			if (value is not null || _rare is not null)
			{
				(_rare ??= new()).Hyperlink = value;
			}
		}
	}
	public List<AreaLink>? AreaLinks
	{
		get => _rare?.AreaLinks;
		set
		{
			if (value is not null || _rare is not null)
			{
				(_rare ??= new()).AreaLinks = value;
			}
		}
	}

	public StructureHint? Structure
	{
		get => _rare?.Structure;
		set
		{
			if (value is not null || _rare is not null)
			{
				(_rare ??= new()).Structure = value;
			}
		}
	}

	/// <summary>Left and right margins of this block.</summary>
	public BlockMargins? Margins
	{
		get => _rare?.Margins;
		set
		{
			if (value is not null || _rare is not null)
			{
				(_rare ??= new()).Margins = value;
			}
		}
	}

	internal static string Excerpt(string text)
	{
		var singleLine = text.ReplaceLineEndings(" ");
		// Line endings become spaces first; a 30-character text keeps its first 24 characters
		// followed by an ellipsis.
		return singleLine.Length > 24 ? $"{singleLine.AsSpan(0, 24)}…" : singleLine;
	}
}

/// <summary>One or more styled runs wrapped as a single line-boxed paragraph: shared
/// alignment, wrapping and minimum line height across its words (which may carry different
/// styles - how child elements share a box).</summary>
sealed class TextNode(IReadOnlyList<TextSpan> spans, StyleRequest style, string name) : Node
{
	public IReadOnlyList<TextSpan> Spans { get; } = spans;
	public StyleRequest Style { get; set; } = style;

	// Heading, table-of-contents and caption details of the owning element.
	public int HeadingLevel { get; init; }
	public bool Numbered { get; init; } = true;
	public bool InToc { get; init; } = true;
	public string? TocTitle { get; init; }
	public CaptionKind? Caption { get; init; }
	public int? MaxLines { get; init; }
	public TextShrink? Shrink { get; init; }

	string? _description;

	/// <summary>
	/// Span texts are joined with no separator, then split on spaces, tabs, line breaks and
	/// non-breaking spaces and rejoined with single spaces. For example, "a\n  b" becomes "a b",
	/// but spans "foo" and "bar" become "foobar".
	/// </summary>
	public string PlainText => string.Join(' ',
			string.Concat(Spans.Select(s => s.Text))
				.Split([' ', '\t', '\r', '\n', '\u00A0'], StringSplitOptions.RemoveEmptyEntries));

	/// <summary>
	/// Built on the first call and cached, so later calls return the same string.
	/// </summary>
	public override string Describe() => _description ??=
			$"{name}(\"{Excerpt(Spans.Count == 1 ? Spans[0].ToString() : string.Concat(Spans.Select(span => span.ToString())))}\")";
}

/// <summary>A fixed vertical gap.</summary>
sealed class SpaceNode(double height) : Node
{
	public double Height { get; } = height;
	public override string Describe() => "Space";
}

readonly record struct SideBorder(double Width, PdfColor Color, BorderStyle? Style = null);
readonly record struct SideStyles(BorderStyle? Top, BorderStyle? Right, BorderStyle? Bottom, BorderStyle? Left)
{
	/// <summary>
	/// Per side, the over value wins when set; if either argument is null, the other is returned
	/// unchanged.
	/// </summary>
	public static SideStyles? Merge(SideStyles? under, SideStyles? over)
	{
		if (under is null)
		{
			return over;
		}
		if (over is null)
		{
			return under;
		}
		var u = under.Value;
		var o = over.Value;
		return new SideStyles(o.Top ?? u.Top, o.Right ?? u.Right, o.Bottom ?? u.Bottom, o.Left ?? u.Left);
	}
}

sealed record BlockMargins(Length? Left, Length? Right);

/// <summary>Padding widths: top/right/bottom/left.</summary>
readonly record struct Insets(double Top, double Right, double Bottom, double Left)
{
	public static Insets All(double value) => new(value, value, value, value);
	public double Horizontal => Left + Right;
	public double Vertical => Top + Bottom;
	/// <summary>
	/// Adds the amount to every side, so a negative amount shrinks the insets; zero returns the
	/// same value.
	/// </summary>
	public Insets Grow(double amount) => amount == 0
			? this
			: new(Top + amount, Right + amount, Bottom + amount, Left + amount);
}
