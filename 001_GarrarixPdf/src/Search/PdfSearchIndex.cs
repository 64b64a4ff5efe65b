using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Extract.ContentStreams;
using System.Runtime.CompilerServices;
using System.Threading.Tasks.Sources;

namespace Garrarix.Pdf.Search;

/// <summary>Searches a document's visible text, keeping every page's extraction warm.</summary>
/// <remarks>
/// Build one index per document and query it many times: repeated and
/// paginated searches reuse the extracted text. The index is safe to query
/// from several threads at once.
/// </remarks>
public sealed class PdfSearchIndex
{
	private readonly PdfExtractor _extractor;
	private readonly Lazy<SearchPage>[] _pages;
	private readonly Lock _gate = new();
	private Dictionary<int, List<SearchHeading>>? _outlineHeadings;
	private bool? _taggedHeadings;

	public PdfSearchIndex(PdfDocument document, PdfSearchOptions? options = null, ExtractionOptions? extraction = null)
	{
		ArgumentNullException.ThrowIfNull(document);
		Document = document;
		Options = options ?? PdfSearchOptions.Default;
		_extractor = document.Extractor(extraction);
		// One lazy slot per page the extractor reports. No page is extracted until it is first
		// used.
		_pages = new Lazy<SearchPage>[_extractor.PageCount];
		for (int index = 0; index < _pages.Length; index++)
		{
			// A for loop shares one variable across all iterations, so each closure needs its own
			// copy. Without it, every page would extract the final index, which is out of range.
			int captured = index;
			// ExecutionAndPublication runs each page's extraction only once, even when several
			// threads ask for it together.
			_pages[index] = new Lazy<SearchPage>(() => ExtractPage(captured), LazyThreadSafetyMode.ExecutionAndPublication);
		}
	}

	public PdfDocument Document { get; }
	public PdfSearchOptions Options { get; }
	public int PageCount => _pages.Length;

	/// <summary>The extracted reading text of a page, exactly as offsets count it.</summary>
	public string GetPageText(int pageIndex) => Page(pageIndex).Text;

	/// <summary>The text occupying the half-open range between two positions.</summary>
	public PdfTextRange GetRange(int pageIndex, int start, int end)
	{
		// Page validates the index first. start equal to end is allowed and gives an empty range.
		int length = Page(pageIndex).Text.Length;
		ArgumentOutOfRangeException.ThrowIfNegative(start);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(end, length);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(start, end);
		return new PdfTextRange(this, new PdfTextPosition(pageIndex, start), new PdfTextPosition(pageIndex, end));
	}

	/// <summary>Searches every page and returns the complete hit list.</summary>
	public PdfSearchHits Search(PdfSearchQuery query, PdfSearchOptions? options = null)
	{
		List<PdfSearchHit> hits = [];
		hits.AddRange(EnumerateHits(query, options));
		return new PdfSearchHits(hits);
	}

	/// <summary>Lazily searches pages, stopping after the requested hit limit.</summary>
	public IEnumerable<PdfSearchHit> EnumerateHits(PdfSearchQuery query, PdfSearchOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(query);
		// This method is not an iterator, so a null query throws at the call rather than at first
		// enumeration.
		SearchMatcher matcher = new(query, options ?? Options);
		return Enumerate(matcher, CancellationToken.None);
	}

	/// <summary>Searches every page asynchronously and yields one hit at a time.</summary>
	public async IAsyncEnumerable<PdfSearchHit> SearchAsync(PdfSearchQuery query, PdfSearchOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		// In an async iterator this check runs on the first MoveNextAsync, not at the call.
		ArgumentNullException.ThrowIfNull(query);
		SearchMatcher matcher = new(query, options ?? Options);
		using IEnumerator<PdfSearchHit> hits = Enumerate(matcher, cancellationToken).GetEnumerator();
		while (hits.MoveNext())
		{
			yield return hits.Current;
			// Hand control back between hits so callers may cancel or dispose.
			await Task.Yield();
		}
	}

	internal SearchPage Page(int index)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(index);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _pages.Length);
		return _pages[index].Value;
	}

	/// <summary>Observes extractions starting. Tests use it to prove cancellation stops page work.</summary>
	internal Action<int>? ExtractionStarting { get; set; }

	private SearchPage ExtractPage(int index)
	{
		ExtractionStarting?.Invoke(index);
		// The catalog label index is not thread safe, so it is read under the
		// gate; nothing fetches a page while holding it.
		string label;
		lock (_gate)
		{
			// Indexes beyond the document's page list get a one-based number instead. Index 4
			// becomes "5".
			label = index < Document.Pages.Count ? Document.PageLabels.GetLabel(index) : (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
		return new SearchPage(_extractor.GetPage(index), label, Options.UseStructureTree);
	}

	// The nearest heading at or before a match, and the one after it: the
	// section result tools show alongside the match.
	internal (SearchHeading? Current, SearchHeading? Next) SectionAround(PdfTextPosition position)
	{
		SearchHeading? current = null;
		// Walks backwards. On the match's own page only headings at or before the offset count; on
		// an earlier page, its last heading does.
		for (int page = position.PageIndex; page >= 0 && current == null; page--)
		{
			List<SearchHeading> headings = HeadingsOf(page);
			for (int i = headings.Count - 1; i >= 0; i--)
			{
				if (page < position.PageIndex || headings[i].Start <= position.Offset)
				{
					current = headings[i];
					break;
				}
			}
		}
		PdfTextPosition from = current == null ? position : new PdfTextPosition(current.PageIndex, current.Start);
		for (int page = from.PageIndex; page < PageCount; page++)
		{
			foreach (SearchHeading heading in HeadingsOf(page))
			{
				bool after = page > from.PageIndex || heading.Start > from.Offset;
				// Rank is 100 minus the outline level, so deeper subheadings are skipped and the
				// section ends at the next heading of the same or a shallower level. With no
				// current heading, any later heading ends it.
				if (after && (current == null || heading.Rank >= current.Rank))
				{
					return (current, heading);
				}
			}
		}
		return (current, null);
	}

	internal PdfTextPosition BeforePosition(PdfTextPosition position)
	{
		if (position.Offset > 0)
		{
			TextSpan trimmed = Page(position.PageIndex).Trim(0, position.Offset);
			if (trimmed.End > 0)
			{
				return new PdfTextPosition(position.PageIndex, trimmed.End);
			}
		}
		// When nothing is left before the offset after trimming, the position moves to the end of
		// the previous page; on page zero it becomes the document start.
		if (position.PageIndex <= 0)
		{
			return new PdfTextPosition(0, 0);
		}
		int page = position.PageIndex - 1;
		return new PdfTextPosition(page, Page(page).Text.Length);
	}

	// Tagged sections when the document is accessible, otherwise its outline.
	// Structure resolution touches catalog state, so it is read under the gate.
	private List<SearchHeading> HeadingsOf(int pageIndex)
	{
		if (UsesTaggedHeadings())
		{
			SearchPage page = Page(pageIndex);
			return page.IsTagged ? page.TaggedHeadings : [];
		}
		Dictionary<int, List<SearchHeading>> outline = OutlineHeadings();
		// A document with no usable outline entries falls back to the headings each page infers
		// from its lines.
		if (outline.Count == 0)
		{
			return Page(pageIndex).Headings;
		}
		return outline.TryGetValue(pageIndex, out List<SearchHeading>? headings) ? headings : [];
	}

	private bool UsesTaggedHeadings()
	{
		if (!Options.UseStructureTree)
		{
			return false;
		}
		lock (_gate)
		{
			if (_taggedHeadings is { } known)
			{
				return known;
			}
		}
		bool result;
		try
		{
			result = _extractor.Structure?.HasHeadings ?? false;
		}
		catch (Exception exception) when (PdfValue.IsRecoverable(exception))
		{
			// A structure that fails to read counts as untagged, and that answer is cached too.
			result = false;
		}
		lock (_gate)
		{
			_taggedHeadings = result;
		}
		return result;
	}

	// Outline destinations mapped to text offsets: the lowest line starting at
	// or just above the destination top, or else the page's first line.
	private Dictionary<int, List<SearchHeading>> OutlineHeadings()
	{
		lock (_gate)
		{
			if (_outlineHeadings != null)
			{
				return _outlineHeadings;
			}
		}
		// Built outside the gate because Page can wait on another thread's extraction, which
		// itself takes the gate.
		Dictionary<int, List<SearchHeading>> headings = [];
		foreach (PdfOutlineItem item in Document.Outline.All())
		{
			PdfDestination? destination = item.Destination;
			if (destination == null || destination.IsNamed || destination.PageIndex < 0 || destination.PageIndex >= PageCount)
			{
				continue;
			}
			SearchPage page = Page(destination.PageIndex);
			int start = 0;
			// The default span is the page's first line, or an empty span at zero on a page with
			// no lines.
			int end = page.Lines.Count > 0 ? page.Lines[0].End : 0;
			if (destination.Top is { } top)
			{
				SearchLine? line = null;
				foreach (SearchLine candidate in page.Lines)
				{
					// There are two units of slack above the destination, and the highest line
					// within it wins. A top of 700 with lines at 702, 690 and 650 picks 702; a
					// line at 703 is ignored.
					if (candidate.Bounds.Top <= top + 2 && (line == null || candidate.Bounds.Top > line.Bounds.Top))
					{
						line = candidate;
					}
				}
				if (line != null)
				{
					start = line.Start;
					end = line.End;
				}
			}
			if (!headings.TryGetValue(destination.PageIndex, out List<SearchHeading>? pageHeadings))
			{
				headings[destination.PageIndex] = pageHeadings = [];
			}
			// Level 1 gets rank 99 and level 2 gets rank 98, so shallower entries rank higher.
			pageHeadings.Add(new SearchHeading(destination.PageIndex, start, end, item.Title, 100 - item.Level));
		}
		foreach (List<SearchHeading> pageHeadings in headings.Values)
		{
			// Outline order need not follow the text, and SectionAround scans headings by start
			// offset.
			pageHeadings.Sort((a, b) => a.Start.CompareTo(b.Start));
		}
		lock (_gate)
		{
			// If two threads built the table, the first one stored wins, so every caller sees the
			// same instance.
			return _outlineHeadings ??= headings;
		}
	}

	private IEnumerable<PdfSearchHit> Enumerate(SearchMatcher matcher, CancellationToken cancellationToken)
	{
		int first = 0;
		int end = PageCount;
		if (matcher.Options.Pages is { } range)
		{
			// Both ends clamp into the page count, and end never precedes first. With 10 pages,
			// 3..^2 searches pages 3 to 7, and a reversed range searches nothing.
			first = Math.Clamp(range.Start.GetOffset(PageCount), 0, PageCount);
			end = Math.Clamp(range.End.GetOffset(PageCount), first, PageCount);
		}
		int emitted = 0;
		int limit = matcher.Options.MaxHits ?? int.MaxValue;
		for (int page = first; page < end; page++)
		{
			// Checked before each page, so cancelling stops before the next extraction starts.
			cancellationToken.ThrowIfCancellationRequested();
			foreach (PdfSearchHit hit in matcher.Match(this, Page(page)))
			{
				yield return hit;
				// Stops right after the limit-th hit, without extracting another page.
				if (++emitted >= limit)
				{
					yield break;
				}
			}
		}
	}
}
