namespace Garrarix.Pdf.Layout.Engine;

using System.Runtime.CompilerServices;
using Garrarix.Pdf.Graphics;

/// <summary>A link's hit areas being gathered across the pages a wrapped element crosses,
/// in reading order. Holds its own axis-aligned quads so consecutive lines of one link merge.</summary>
sealed class PendingLink(int page, LinkSpec link, string? description, StructNode element, object key)
{
	/// <summary>
	/// Page stays the first page the link is seen on; quads gathered on later pages are added to
	/// the same list.
	/// </summary>
	public int Page { get; } = page;
	public LinkSpec Link { get; } = link;
	public string? Description { get; set; } = description;
	public StructNode Element { get; } = element;
	public object Key { get; } = key;
	public List<PdfPoint[]> Quads { get; } = [];

	public void Add(PdfPoint[] quad)
	{
		if (Quads.Count > 0)
		{
			var last = Quads[^1];
			// Merges only when both quads are axis-aligned, share bottom (point 0) and top (point
			// 2) within 0.01, and the new left edge lies within 0.5 of the last right edge.
			if (IsAxisAligned(last) && IsAxisAligned(quad)
												&& Math.Abs(last[0].Y - quad[0].Y) < .01 && Math.Abs(last[2].Y - quad[2].Y) < .01
												&& Math.Abs(last[1].X - quad[0].X) < .5)
			{
				// Keeps the last quad's left corners and takes the new quad's right corners: x
				// 10..50 followed by 50.3..90 at the same heights becomes 10..90.
				Quads[^1] = [last[0], quad[1], quad[2], last[3]];
				return;
			}
		}
		Quads.Add(quad);
	}

	static bool IsAxisAligned(PdfPoint[] q) =>
			Math.Abs(q[0].Y - q[1].Y) < .01 && Math.Abs(q[2].Y - q[3].Y) < .01
			&& Math.Abs(q[0].X - q[3].X) < .01 && Math.Abs(q[1].X - q[2].X) < .01;
}

/// <summary>A rectangle (page space, top-left, logical y-down) as the link quad PDF uses: 
/// points counter-clockwise (legacy ISO 32000-1 §12.5.6.11).</summary>
static class LinkAreas
{
	public static PdfPoint[] Quad(RenderContext context, Rect area)
	{
		// Under a transform each corner is mapped separately, so the result may be rotated or
		// skewed and will then not merge in PendingLink.Add.
		if (context.TransformDepth > 0)
		{
			var canvas = context.Canvas;
			return [
				canvas.MapToContentSpace(area.X, context.Y(area.Bottom)),
				canvas.MapToContentSpace(area.Right, context.Y(area.Bottom)),
				canvas.MapToContentSpace(area.Right, context.Y(area.Y)),
				canvas.MapToContentSpace(area.X, context.Y(area.Y)),
			];
		}
		var (x0, y0, scale) = context.Origin;
		var left = x0 + scale * area.X;
		var right = left + scale * area.Width;
		var top = context.Y(y0 + scale * area.Y);
		var bottom = context.Y(y0 + scale * area.Bottom);
		// Corner order is bottom-left, bottom-right, top-right, top-left.
		return [new(left, bottom), new(right, bottom), new(right, top), new(left, top)];
	}
}

/// <summary>Identifies a link by the reference of its spec rather than by value.</summary>
sealed record LinkIdentity(LinkSpec Link)
{
	public bool Equals(LinkIdentity? other) => other is not null && ReferenceEquals(Link, other.Link);

	/// <summary>
	/// Hashes by reference to match the ReferenceEquals check, so two specs with equal values still
	/// count as separate links.
	/// </summary>
	public override int GetHashCode() => RuntimeHelpers.GetHashCode(Link);
}
