using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Geometric role classification of extracted text lines: running headers and
/// footers, headings and footnotes.
/// </summary>
internal static partial class TextRoles
{
	private const double PaginationBand = 0.08; // convention over an unknown rendered height

	/// <summary>Marks header/footer, heading and footnote lines and returns how many headings and notes were found.</summary>
	public static (int Headings, int Notes) Classify(List<TextLineInfo> lines, IReadOnlyList<Garrarix.Pdf.Graphics.PdfRectangle> pageBoxes)
	{
		if (lines.Count == 0) return (0, 0);

		// --- headers and footers: lines in the top or bottom band whose text,
		//     digits aside, repeats on several pages, or that are page labels.
		var seen = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
		var rows = new List<(TextLineInfo Line, string Key)>();
		foreach (var line in lines)
		{
			var box = pageBoxes[line.PageIndex];
			double height = Math.Max(1, box.Height);
			double top = box.Top - line.Bounds.Top;
			double bottom = line.Bounds.Bottom - box.Bottom;
			// Only lines within 8% of the page height from the top or bottom are candidates: on an
			// 800-point page, within 64 points.
			if (top > height * PaginationBand && bottom > height * PaginationBand) continue;

			// Whitespace dropped, digits folded to '#', lowercased: "Chapter 2" and "Chapter 3"
			// both become "chapter#", so running titles that differ only in numbers match.
			string key = new(line.Text.Where(c => !char.IsWhiteSpace(c)).Select(c => char.IsDigit(c) ? '#' : char.ToLowerInvariant(c)).ToArray());
			rows.Add((line, key));
			if (!seen.TryGetValue(key, out var pages)) seen[key] = pages = new();
			pages.Add(line.PageIndex);
		}
		foreach (var (line, key) in rows)
		{
			// A key of only digits and page punctuation, such as "- 12 -" giving "-##-", is a page
			// number even when it appears once.
			bool pageLabel = key.Length > 0 && key.All(c => c is '#' or '(' or ')' or '-' or '.' or '/') || IsPageLabel(line.Text);
			// seen holds distinct page indexes, so a repeat on the same page does not qualify.
			if (pageLabel || seen[key].Count >= 2)
				line.Role |= TextRole.Artifact | TextRole.HeaderFooter;
		}

		// --- body size: the text most of the document is made of.
		var weight = new Dictionary<double, int>();
		foreach (var line in lines.Where(l => (l.Role & TextRole.HeaderFooter) == 0 && l.FontSize > 0))
		{
			// Sizes are bucketed to half points (10.3 becomes 10.5) and weighted by character
			// count, so the body is the size carrying the most text.
			double key = Math.Round(line.FontSize * 2) / 2;
			weight[key] = weight.GetValueOrDefault(key) + line.Text.Length;
		}
		if (weight.Count == 0) return (0, 0);
		double body = weight.MaxBy(w => w.Value).Key;

		// --- headings and footnotes among what remains.
		int headings = 0, notes = 0;
		TextLineInfo? previous = null;
		foreach (var line in lines)
		{
			// Furniture breaks continuation: a heading or footnote does not run on across it.
			if ((line.Role & TextRole.HeaderFooter) != 0) { previous = null; continue; }

			var box = pageBoxes[line.PageIndex];
			int words = TextCounter.CountWords(line.Text);

			// At least a fifth larger than body text, and short: a sentence set in a larger face is emphasis, not a heading.
			bool heading = line.FontSize >= body * 1.2 && words is > 0 and <= 15 && line.Text[^1] is not (',' or '.');
			if (heading)
			{
				line.Role |= TextRole.Heading;
				// Consecutive heading lines on one page are one wrapped heading and counted once.
				if (previous is null || (previous.Role & TextRole.Heading) == 0 || previous.PageIndex != line.PageIndex) headings++;
			}
			else if (line.FontSize <= body * 0.85 && line.Bounds.Top <= box.Bottom + box.Height * 0.35)
			{
				// Smaller text in the lower part of the page that starts with a
				// note marker opens a footnote; lines following it on the same
				// page continue it.
				bool numbered = char.IsDigit(line.Text[0]) || line.Text[0] is '*' or '†' or '‡' or '¹' or '²' or '³'
					|| char.GetUnicodeCategory(line.Text[0]) == UnicodeCategory.OtherNumber;
				if (numbered)
					notes++;
				if (numbered || (previous is not null && (previous.Role & TextRole.Footnote) != 0 && previous.PageIndex == line.PageIndex))
					line.Role |= TextRole.Footnote;
			}
			previous = line;
		}
		return (headings, notes);
	}

	/// <summary>"Page 1 of 2", "Seite 3 von 9", "p. 4": running page furniture whose text is unique on every page, so page-repetition finds nothing.</summary>
	private static bool IsPageLabel(string text)
	{
		string t = text.Trim().ToLowerInvariant();
		if (t.Length is 0 or > 12) return false;
		foreach (string label in new[] { "page ", "seite ", "página ", "p. " })
			if (t.StartsWith(label, StringComparison.Ordinal) && t.Any(char.IsDigit)) return true;
		return false;
	}

	/// <summary>
	/// Counts transitions in tag order that jump back up the page: the next
	/// tagged run starts above the previous one by more than a line height
	/// while beginning left of the previous run's right edge.
	/// </summary>
	public static int ReadingOrderIssues(PdfDictionary page, IReadOnlyList<Garrarix.Pdf.Extract.TextGlyph> glyphs, StructureMap structure)
	{
		var order = structure.Order(page);
		if (order.Count < 2) return 0;

		var extent = new Dictionary<(PdfStream? Stream, int Mcid), (double Left, double Top, double Right, double Height)>(OwnerKeyComparer.Instance);
		foreach (var g in glyphs)
		{
			if (g.MarkedContentId is not { } mcid || g.IsArtifact || string.IsNullOrWhiteSpace(g.Text)) continue;
			var b = g.Bounds;
			var key = (g.Marked?.Stream, mcid);
			extent[key] = extent.TryGetValue(key, out var cur)
				? (Math.Min(cur.Left, b.Left), Math.Max(cur.Top, b.Top), Math.Max(cur.Right, b.Right), Math.Max(cur.Height, b.Height))
				: (b.Left, b.Top, b.Right, b.Height);
		}
		int issues = 0;
		(double Left, double Top, double Right, double Height)? previous = null;
		foreach (var key in order)
		{
			if (!extent.TryGetValue(key, out var current)) continue;
			// Top grows upward: with previous top 100 and height 12, a next run with top 120 that
			// starts left of the previous right edge counts as a jump.
			if (previous is { } p && current.Top > p.Top + Math.Max(p.Height, current.Height) && current.Left < p.Right)
				issues++;
			previous = current;
		}
		return issues;
	}
}

/// <summary>
/// Marked-content ids are scoped to the page or form XObject the operator
/// stream belongs to, so keys compare the owning stream by identity together
/// with the id.
/// </summary>
internal sealed class OwnerKeyComparer : IEqualityComparer<(PdfStream? Stream, int Mcid)>
{
	public static readonly OwnerKeyComparer Instance = new OwnerKeyComparer();

	public bool Equals((PdfStream? Stream, int Mcid) x, (PdfStream? Stream, int Mcid) y)
		=> ReferenceEquals(x.Stream, y.Stream) && x.Mcid == y.Mcid;
	public int GetHashCode((PdfStream? Stream, int Mcid) obj)
		=> HashCode.Combine(obj.Stream is null ? 0 : RuntimeHelpers.GetHashCode(obj.Stream), obj.Mcid);
}
