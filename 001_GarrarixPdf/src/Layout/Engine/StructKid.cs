/*
 * Holds one kid of a structure element: a child element, a marked-content piece on a page, a piece
 * in another stream, an annotation, or an element outside this tree. The one target field holds a
 * StructNode, a PdfReference or a wrapped foreign reference, and the sign of Mcid tells whether a
 * reference is a stream or an annotation.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

internal readonly struct StructKid
{
	private readonly object? _target;

	private StructKid(object? target, int page, int mcid)
	{
		_target = target;
		Page = page;
		Mcid = mcid;
	}

	public StructNode? Element => _target as StructNode;

	public int Page { get; }

	public int Mcid { get; }

	/// <summary>
	/// Object stores mcid -1, so its reference shows up here, while InStream stores a non-negative
	/// mcid and shows up as Stream.
	/// </summary>
	public PdfReference? Annotation => Mcid >= 0 ? null : _target as PdfReference;

	public PdfReference? Stream => Mcid < 0 ? null : _target as PdfReference;

	public static StructKid Of(StructNode element) => new(element, -1, -1);

	public static StructKid Content(int page, int mcid) => new(null, page, mcid);

	public static StructKid InStream(int page, int mcid, PdfReference stream) => new(stream, page, mcid);

	public static StructKid Object(int page, PdfReference annotation) => new(annotation, page, -1);

	public static StructKid Foreign(PdfReference element) => new(new ForeignTarget(element), -1, -1);

	public PdfReference? ForeignElement => (_target as ForeignTarget)?.Reference;

	/// <summary>
	/// The wrapper keeps a foreign element apart from annotation and stream references, which hold
	/// a bare PdfReference.
	/// </summary>
	private sealed record ForeignTarget(PdfReference Reference);
}
