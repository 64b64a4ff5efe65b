using System.Buffers;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Text;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Document;

/// <summary>The everyday image of a PDF: its pages, its metadata, what it opens to, and how it is saved.</summary>
/// <remarks>
/// <para>Everything lives on <see cref="Pages"/> and the small objects hanging off the document — attachments and
/// embedded files on <see cref="Attachments"/>, page labels on <see cref="PageLabels"/>, what the viewer does at
/// open on <see cref="ViewerPreferences"/>, the bookmarks on <see cref="Outline"/>, and named locations on
/// <see cref="NamedDestinations"/>. All of these hold the document model: the built-in object graph, reached through
/// <see cref="File"/>.</para>
/// <para><see cref="Create(PdfVersion?, PdfLimits?)"/> starts a document that was never a file. <see cref="Open(string, PdfOpenOptions?)"/>
/// reads back a document produced by an external tool, a scanner, or another PDF library.</para>
/// </remarks>
public sealed class PdfDocument : IDisposable, IAsyncDisposable
{
	private readonly long _editsAtOpen;
	private PdfResourceWriter? _resourceWriter;
	private Action? _commitHooks;
	private PdfStreamPool? _streamPool;
	private FlatNameTree? _destinationNames;
	private FlatNameTree? _structureIds;

	private static readonly PdfName StructTreeRootName = PdfName.Of("StructTreeRoot");
	private static readonly PdfName IdTreeName = PdfName.Of("IDTree");

	/// <summary>Whether neither the pages nor the file were edited since the document was opened.</summary>
	internal bool IsUnchanged => !Pages.IsChanged && !File.IsChangedSince(_editsAtOpen);

	private PdfDocument(PdfFile file)
	{
		File = file;
		PageLabels = new PdfPageLabels(this);
		Pages = new PdfPageCollection(this);
		Attachments = new PdfAttachmentCollection(this);
		Portfolio = new PdfPortfolio(this);
		Layers = new PdfLayerCollection(this);
		ViewerPreferences = new PdfViewerPreferences(this);
		Outline = new PdfOutline(this);
		NamedDestinations = new PdfNamedDestinations(this);
		Info = new PdfDocumentInfo(this);
		// Captured after the helpers are built, so IsUnchanged counts only edits made from here
		// on.
		_editsAtOpen = file.EditCount;
	}

	/// <summary>The file this document reads and writes.</summary>
	public PdfFile File { get; }

	/// <summary>The document's pages, which carry the content and its resources.</summary>
	public PdfPageCollection Pages { get; }

	/// <summary>The number a viewer shows for each page (<c>i</c>, <c>ii</c>, 1, 2, 101) where that is not its index (0, 1, 100).</summary>
	public PdfPageLabels PageLabels { get; }

	/// <summary>The files this document carries.</summary>
	public PdfAttachmentCollection Attachments { get; }

	/// <summary>The document's portfolio.</summary>
	public PdfPortfolio Portfolio { get; }

	/// <summary>The layers a viewer can switch off, under /OCProperties.</summary>
	public PdfLayerCollection Layers { get; }

	/// <summary>What the viewer does when it opens the file.</summary>
	public PdfViewerPreferences ViewerPreferences { get; }

	/// <summary>A document's bookmarks.</summary>
	public PdfOutline Outline { get; }

	/// <summary>The document's named locations.</summary>
	public PdfNamedDestinations NamedDestinations { get; }

	public PdfDocumentInfo Info { get; }

	/// <summary>The writer that adds resources to this document's objects, made on first use.</summary>
	public PdfResourceWriter ResourceWriter => _resourceWriter ??= new PdfResourceWriter(File.Objects);

	internal PdfStreamPool StreamPool => _streamPool ??= new PdfStreamPool(File);

	// The named destinations, loaded once per document.
	internal FlatNameTree DestinationNames => _destinationNames ??= new FlatNameTree(
		() => File.Catalog.GetDictionary(DocumentNames.Names)?.GetDictionary(DocumentNames.Dests),
		() => ChildDictionary(ChildDictionary(File.Catalog, DocumentNames.Names), DocumentNames.Dests));

	internal FlatNameTree StructureIds => _structureIds ??= new FlatNameTree(
		() => File.Catalog.GetDictionary(StructTreeRootName)?.GetDictionary(IdTreeName),
		() => ChildDictionary(File.Catalog.GetDictionary(StructTreeRootName), IdTreeName));

	internal (PdfArray Array, long Key, long MaxKey)? ParentTreeMax { get; set; }

	/// <summary>Starts a document with no pages.</summary>
	/// <param name="version">The PDF version of the document; null takes 1.7.</param>
	public static PdfDocument Create(PdfVersion? version)
		=> Create(version, null);

	/// <summary>Starts a document with no pages.</summary>
	/// <param name="version">The PDF version of the document; null takes 1.7.</param>
	/// <param name="limits">The ceilings a processed file is held to; null takes the safe defaults.
	/// Raise them only for files from a trusted producer.</param>
	public static PdfDocument Create(PdfVersion? version = null, PdfLimits? limits = null)
	{
		// The smallest file the format allows: the catalogue and a page tree with no pages. Opened like any other
		// document's bytes, so it is what every other document is.
		Span<byte> header = stackalloc byte[15];
		PdfFileHeader.TryWrite(version ?? PdfVersion.Pdf17, header, out int length);
		// Latin-1 maps each byte to one char and everything appended below is ASCII, so
		// builder.Length is always the byte offset the cross-reference table needs.
		StringBuilder builder = new(Encoding.Latin1.GetString(header[..length]));

		int catalogOffset = builder.Length;
		builder.Append("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
		int pagesOffset = builder.Length;
		builder.Append("2 0 obj\n<< /Type /Pages /Kids [] /Count 0 >>\nendobj\n");
		int xrefOffset = builder.Length;
		// Each xref entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, n or f,
		// and a two-character end of line. Entry 0 is the head of the free list; a catalogue at
		// byte 9 is written 0000000009.
		builder.Append(FormattableString.Invariant($"xref\n0 3\n0000000000 65535 f \n{catalogOffset:D10} 00000 n \n{pagesOffset:D10} 00000 n \n"));
		// /Size 3 counts objects 0 to 2, and startxref gives the byte offset of the xref keyword.
		builder.Append(FormattableString.Invariant($"trailer\n<< /Size 3 /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n"));

		// Without limits no options are passed, so PdfFile's own defaults apply.
		return new PdfDocument(PdfFile.Open(Encoding.Latin1.GetBytes(builder.ToString()),
			limits is null ? null : new PdfOpenOptions { Limits = limits })) { IsBuiltInMemory = true };
	}

	/// <summary>Wraps a file that has been opened or built.</summary>
	public static PdfDocument FromFile(PdfFile file)
	{
		ArgumentNullException.ThrowIfNull(file);
		return new PdfDocument(file);
	}

	/// <summary>Opens a document from PDF bytes, reading them without copying.</summary>
	public static PdfDocument Open(ReadOnlyMemory<byte> data, PdfOpenOptions? options = null)
		=> new(PdfFile.Open(data, options));

	/// <summary>Opens a document from a stream, copying its bytes out before returning.</summary>
	public static PdfDocument Open(Stream stream, PdfOpenOptions? options = null)
		=> new(PdfFile.Open(stream, options));

	/// <summary>Opens a document from a file on disk, releasing the file when the document is disposed.</summary>
	public static PdfDocument Open(string path, PdfOpenOptions? options = null)
		=> new(PdfFile.Open(path, options));

	/// <summary>
	/// Opens a document from a stream, copying its bytes out before returning — awaiting a stream that only reads
	/// asynchronously.
	/// </summary>
	public static async Task<PdfDocument> OpenAsync(
		Stream stream, PdfOpenOptions? options = null, CancellationToken cancellationToken = default)
		=> new(await PdfFile.OpenAsync(stream, options, cancellationToken).ConfigureAwait(false));

	/// <summary>
	/// Opens a document from a file on disk, awaiting opening it.
	/// </summary>
	public static async Task<PdfDocument> OpenAsync(
		string path, PdfOpenOptions? options = null, CancellationToken cancellationToken = default)
		=> new(await PdfFile.OpenAsync(path, options, cancellationToken).ConfigureAwait(false));

	/// <summary>
	/// Makes one document from several, in order. The pages and the attachments carry over.
	/// </summary>
	/// <param name="options">What each page and attachment bringing in acts on.</param>
	public static PdfDocument Merge(IEnumerable<PdfDocument> documents, PdfImportOptions? options = null)
		=> Merge(documents, out _, options);

	/// <summary>
	/// <see cref="Merge(IEnumerable{PdfDocument}, PdfImportOptions?)"/>, reporting on each page and attachment it
	/// could not bring across.
	/// </summary>
	public static PdfDocument Merge(
		IEnumerable<PdfDocument> documents, out PdfImportReport report, PdfImportOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(documents);
		// Materialised once: the sequence is read four times below (null check, version, limits,
		// copy).
		List<PdfDocument> sources = [.. documents];
		if (sources.Exists(static d => d is null))
		{
			throw new ArgumentNullException(nameof(documents), "The list of documents holds null.");
		}

		// The newest version among the sources, a source without one counting as 1.7. With no
		// sources this is null, which Create also takes as 1.7.
		var destination = PdfDocument.Create(sources.Count == 0 ? null : sources.Max(
			static d => d.File.EffectiveVersion is { IsDefault: false } v ? v : PdfVersion.Pdf17),
			// The widest limits of the sources, so content they were already accepted with stays buildable.
			sources.Count == 0 ? null : PdfLimits.Widest(sources.Select(static d => d.File.Limits)));
		report = new PdfImportReport();
		try
		{
			foreach (PdfDocument source in sources)
			{
				report.Absorb(destination.Pages.Append(source, options: options));
				// Each source's attachments follow its pages, source by source, in input order.
				destination.Attachments.CopyFrom(source, (options ?? PdfImportOptions.Default).Attachments);
			}
		}
		catch
		{
			// Nothing is handed back: dispose what was built so far.
			destination.Dispose();
			// Rethrows with the original stack trace.
			throw;
		}
		return destination;
	}

	public PdfDocument ExtractPages(Range pages, PdfImportOptions? options = null)
	{
		// Throws ArgumentOutOfRangeException for a range outside the document. On 10 pages, 2..^1
		// gives start 2, length 7.
		var (start, length) = pages.GetOffsetAndLength(Pages.Count);
		return ExtractPages(Enumerable.Range(start, length), options);
	}

	/// <summary>
	/// Makes a new document of the pages at the given indices, in order, with this document's attachments, as a merge
	/// carries them. This document is unchanged.
	/// </summary>
	/// <param name="options">What each page and attachment bringing in acts on.</param>
	public PdfDocument ExtractPages(IEnumerable<int> pageIndices, PdfImportOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(pageIndices);
		// Pages are looked up before the destination exists, so a bad index fails with nothing to
		// dispose.
		List<PdfPage> pages = [.. pageIndices.Select(i => Pages[i])];
		// A file without a version passes null, which Create turns into 1.7.
		var destination = PdfDocument.Create(File.EffectiveVersion is { IsDefault: false } v ? v : null, File.Limits);
		try
		{
			destination.Pages.Insert(0, pages, options);
			destination.Attachments.CopyFrom(this, (options ?? PdfImportOptions.Default).Attachments);
		}
		catch
		{
			// Nothing is handed back: dispose what was built so far.
			destination.Dispose();
			throw;
		}
		return destination;
	}

	/// <summary>
	/// Cuts the document into parts of the given number of pages (the last one taking the rest), each made like the
	/// others — see <see cref="ExtractPages(Range, PdfImportOptions?)"/>.
	/// </summary>
	/// <returns>Lazily: each part is built as it is enumerated. Dispose each part, as with <see cref="Pages"/>'s imports.</returns>
	public IEnumerable<PdfSplitPart> Split(int pagesPerPart, PdfImportOptions? options = null)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(pagesPerPart, 1);
		var ranges = new List<Range>();
		// On 10 pages with 4 per part: 0..4, 4..8, 8..10. A document with no pages gives no parts.
		for (int first = 0; first < Pages.Count; first += pagesPerPart)
		{
			ranges.Add(first..int.Min(first + pagesPerPart, Pages.Count));
		}
		return SplitCore(ranges, options);
	}

	/// <summary>Cuts the document at the given ranges of page indices, in order — each part made as <see cref="ExtractPages(IEnumerable{int}, PdfImportOptions?)"/> makes one.</summary>
	/// <returns>Lazily: each part is built as it is enumerated. Dispose each part, as with <see cref="Pages"/>'s imports.</returns>
	public IEnumerable<PdfSplitPart> Split(IEnumerable<Range> ranges, PdfImportOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(ranges);
		var parts = ranges.ToList();
		// Checked now because SplitCore is lazy and would otherwise report a bad range only when
		// that part is reached. The results are discarded.
		foreach (Range range in parts)
		{
			range.GetOffsetAndLength(Pages.Count);
		}
		return SplitCore(parts, options);
	}

	/// <summary>
	/// Cuts the document before each of the given page indices (ascending, each inside the document and after page
	/// 0) — pages before the first index belong to the first part, and the last part runs to the end.
	/// </summary>
	/// <returns>Lazily: each part is built as it is enumerated. Dispose each part, as with <see cref="Pages"/>'s imports.</returns>
	public IEnumerable<PdfSplitPart> SplitBefore(IEnumerable<int> firstPages, PdfImportOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(firstPages);
		var parts = new List<Range>();
		int cursor = 0;
		foreach (int first in firstPages)
		{
			// first <= cursor rejects 0, repeats and descending points. On 10 pages, [3, 7] gives
			// 0..3, 3..7, 7..10; no points gives one part of the whole document.
			if (first <= cursor || first >= Pages.Count)
			{
				throw new ArgumentOutOfRangeException(nameof(firstPages), first,
					"Split points must be ascending page indices inside the document, after page 0.");
			}
			parts.Add(cursor..first);
			cursor = first;
		}
		// A document with no pages gets no trailing part; any split point would already have
		// thrown.
		if (Pages.Count > 0)
		{
			parts.Add(cursor..Pages.Count);
		}
		return SplitCore(parts, options);
	}

	/// <summary>
	/// Cuts the document at the pages its outline's items of the given level open on (1 is its top level) — pages
	/// before the first item's page going to the first part and the last part running to the end. Each part carries
	/// its item's title; an item whose destination the document does not resolve starts no part.
	/// </summary>
	/// <returns>Lazily: each part is built as it is enumerated. Dispose each part, as with <see cref="Pages"/>'s imports.</returns>
	public IEnumerable<PdfSplitPart> SplitByOutline(int level = 1, PdfImportOptions? options = null)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(level, 1);
		return SplitNamed(OutlineParts(level), options);
	}

	// The parts of a document cut at the pages its outline's items of a level open on, each named by the title of the
	// first item (in outline order) that opens on its first page.
	internal List<(Range Pages, string? Name)> OutlineParts(int level)
	{
		var starts = new List<(int Page, string Title)>();
		var taken = new HashSet<int>();
		// Items are visited in outline order, so the first item reaching a page names its part.
		foreach (PdfOutlineItem outlineItem in Outline.All())
		{
			if (outlineItem.Level != level || outlineItem.Destination is not { } destination)
			{
				continue;
			}
			PdfDestination? direct = NamedDestinations.Resolve(destination);
			// Destinations that do not resolve or fall outside the document are skipped. taken
			// stops a second item on the same page from making an empty part.
			if (direct is { PageIndex: >= 0 } && direct.PageIndex < Pages.Count && taken.Add(direct.PageIndex))
			{
				starts.Add((direct.PageIndex, outlineItem.Title));
			}
		}
		// List.Sort is not stable, but taken keeps every page distinct, so the order is fully
		// determined.
		starts.Sort((a, b) => a.Page.CompareTo(b.Page));

		var parts = new List<(Range, string?)>();
		// With no usable items, begin is the page count and the whole document becomes one unnamed
		// part. On 12 pages with items at pages 2 and 5: 0..2 unnamed, 2..5 and 5..12.
		int begin = starts.Count == 0 ? Pages.Count : starts[0].Page;
		if (begin > 0)
		{
			parts.Add((0..begin, null));
		}
		for (int i = 0; i < starts.Count; i++)
		{
			parts.Add((starts[i].Page..(i + 1 < starts.Count ? starts[i + 1].Page : Pages.Count), starts[i].Title));
		}
		return parts;
	}

	/// <summary>Bounding boxes and pixel sizes of the images on the document's pages, without decoding their data.</summary>
	public IReadOnlyList<PdfImageInfo> FindImages() => PdfImageReplacer.Find(this);

	/// <summary>
	/// Replaces the image <paramref name="image"/> with <paramref name="replacement"/>, fitted to the image's bounds
	/// as <paramref name="fit"/> says.
	/// </summary>
	public void ReplaceImage(PdfImageInfo image, PdfImageXObject replacement, PdfImageFit fit = PdfImageFit.Stretch)
		=> PdfImageReplacer.Replace(this, image, replacement, fit);

	/// <summary>Finishes editing: runs the pending commit hooks and gathers in every page's changes.</summary>
	public void Commit()
	{
		RunCommitHooks();
		Pages.Commit();
	}

	/// <summary>Finishes editing, then removes the objects nothing references any more.</summary>
	/// <returns>How many objects were removed.</returns>
	public int RemoveUnusedObjects()
	{
		Commit();
		return RemoveUnused();
	}

	/// <summary>Saves the document, reusing its original content when it has not been edited.</summary>
	public void Save(IBufferWriter<byte> writer, PdfDocumentSaveOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(writer);
		writer.Write(File.ToArray(Prepare(options)));
	}

	/// <summary>Saves the document, reusing its original content when it has not been edited.</summary>
	public void Save(Stream stream, PdfDocumentSaveOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(stream);
		File.Save(stream, Prepare(options));
	}

	/// <summary>
	/// Saves the document to <paramref name="path"/>, replacing the file there.
	/// </summary>
	public void Save(string path, PdfDocumentSaveOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(path);
		// Prepare runs before the file is released, so a refused save or a failing commit leaves
		// this document still reading its file.
		PdfSaveOptions prepared = Prepare(options);
		// Lets the save replace the very file this document reads from.
		File.ReleaseIfSamePath(path);
		PdfFile.ReplaceFile(path, stream => File.Save(stream, prepared));
	}

	/// <summary>Builds the document into a byte array, like <see cref="Save(Stream, PdfDocumentSaveOptions?)"/> would write it.</summary>
	public byte[] ToArray(PdfDocumentSaveOptions? options = null) => File.ToArray(Prepare(options));

	/// <summary>
	/// Saves the document to <paramref name="stream"/> asynchronously.
	/// </summary>
	public Task SaveAsync(Stream stream, PdfDocumentSaveOptions? options = null, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(stream);
		// Prepare runs before the task is returned, so its exceptions are thrown by this call
		// rather than stored in the task.
		return File.SaveAsync(stream, Prepare(options), cancellationToken);
	}

	/// <summary>
	/// Saves the document to <paramref name="path"/> asynchronously, replacing the file there.
	/// </summary>
	public Task SaveAsync(string path, PdfDocumentSaveOptions? options = null, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(path);
		PdfSaveOptions prepared = Prepare(options);
		File.ReleaseIfSamePath(path);
		return PdfFile.ReplaceFileAsync(path, stream => File.SaveAsync(stream, prepared, cancellationToken));
	}

	/// <summary>Releases the file; its pages can no longer be saved.</summary>
	public void Dispose()
	{
		// Importers are booked on both sides, so the entries are cleaned from the other side too — otherwise a disposed
		// document would stay reachable from its partners.
		foreach (PdfDocument source in _importers.Keys)
		{
			// Both sides hold the pair, so each partner's entry pointing at this document is
			// removed before this side is cleared.
			source._copiedInto.Remove(this);
		}
		_importers.Clear();
		foreach (PdfDocument target in _copiedInto)
		{
			target._importers.Remove(this);
		}
		_copiedInto.Clear();
		Attachments.ReleaseNested();
		File.Dispose();
	}

	public PdfDocument Presentation(Action<PdfPresentation> configure)
	{
		ArgumentNullException.ThrowIfNull(configure);
		var presentation = new PdfPresentation();
		// The settings are all gathered before any is applied. Returns this document so calls can
		// be chained.
		configure.Invoke(presentation);
		presentation.Apply(this);
		return this;
	}

	/// <summary>
	/// Releases the file, exactly as <see cref="Dispose"/> does.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		// Disposal is synchronous; the returned task is already complete.
		Dispose();
		return ValueTask.CompletedTask;
	}

	// One importer per source document, booked by the source's identity, so an earlier import is reused.
	internal PdfImporter ImporterFor(PdfDocument source)
	{
		if (!_importers.TryGetValue(source, out PdfImporter? importer))
		{
			importer = new PdfImporter(this, source);
			_importers[source] = importer;
			// A self-import gets an importer but is not booked as a partner, so a document never
			// lists itself as linked.
			if (source != this)
			{
				source._copiedInto.Add(this);
			}
		}
		return importer;
	}

	internal IAttachmentGuard? AttachmentGuard { get; set; }

	// True for a document Create built.
	internal bool IsBuiltInMemory { get; private init; }

	// Every importer booked by its source's identity, and the documents this one was imported into.
	private readonly Dictionary<PdfDocument, PdfImporter> _importers
		= new(ReferenceEqualityComparer.Instance);
	private readonly HashSet<PdfDocument> _copiedInto = new(ReferenceEqualityComparer.Instance);

	/// <summary>
	/// Hooks accumulate in the order added and are never removed, so every Commit runs all of them
	/// again.
	/// </summary>
	internal void AddCommitHook(Action hook) => _commitHooks += hook;

	internal void RunCommitHooks() => _commitHooks?.Invoke();

	// Every document this one shares an object graph with, in either direction: the ones it imports from, and the ones
	// it imports into. Distinct.
	internal List<PdfDocument> LinkedDocuments()
		=> [.. _importers.Keys.Concat(_copiedInto).Where(d => d != this).Distinct(ReferenceEqualityComparer.Instance).Cast<PdfDocument>()];

	// Takes the pair's book entry off both sides.
	internal void ReleaseImporter(PdfDocument source)
	{
		_importers.Remove(source);
		source._copiedInto.Remove(this);
	}

	// Content redacted or removed can sit in an earlier revision as well as the current one, which only a full save keeps
	// out: an incremental save refuses such an edited document rather than quietly leaving the data behind.
	internal bool RequiresFullSave { get => File.RequiresFullSave; set => File.RequiresFullSave = value; }

	// Every save goes through here.
	private PdfSaveOptions Prepare(PdfDocumentSaveOptions? options)
	{
		options ??= PdfDocumentSaveOptions.Default;
		// Content redacted or removed can sit in an earlier revision as well as the current one, which only a full
		// save keeps out: an incremental save refuses that rather than quietly leaving the data behind.
		if (RequiresFullSave && options.File.Incremental)
		{
			throw new InvalidOperationException(
				"Content was redacted or removed from this document; an incremental save would keep it in the earlier "
				+ "revision. Save the document in full.");
		}
		// Gather every page's changes in before saving.
		Commit();
		if (options.RemoveUnusedObjects)
		{
			RemoveUnused();
		}
		return ApplyVersionPolicy(options.File, options.VersionPolicy);
	}

	// Checks the features in use against the version the save would declare: keeps it, fails, or raises it to the
	// newest feature's version — in the catalog for an incremental save, in the header otherwise.
	private PdfSaveOptions ApplyVersionPolicy(PdfSaveOptions options, PdfVersionPolicy policy)
	{
		if (policy == PdfVersionPolicy.Keep)
		{
			return options;
		}
		// An incremental save keeps the original header, so its target is the file's version. A
		// full save takes the requested version, else the file's, else 1.7 when the file has none.
		PdfVersion target = options.Incremental
			? File.Version
			: options.Version ?? (File.Version.IsDefault ? PdfVersion.Pdf17 : File.Version);
		// A catalogue /Version above the header already overrides it, so features are checked
		// against the higher of the two. A 1.4 header with a 1.7 catalogue gives a floor of 1.7.
		PdfVersion floor = File.CatalogVersion is { } cat && cat > target ? cat : target;
		List<PdfFeatureVersion> newer = PdfFeatureVersions.Newer(this, options, floor);
		if (newer.Count == 0)
		{
			return options;
		}
		if (policy == PdfVersionPolicy.Fail)
		{
			string list = string.Join(", ", newer.Select(f => $"{f.Feature} (PDF {f.Version})"));
			throw new InvalidOperationException(
				$"The document is PDF {floor} but uses {list}. Save with PdfVersionPolicy.Raise, or remove those features.");
		}
		PdfVersion raised = newer[0].Version;
		// Incremental: the saved version is the catalog's, and the header is the original's - raise the catalog instead.
		if (options.Incremental)
		{
			// The catalogue's /Version is a name such as /1.7, not a number or a string.
			File.Catalog[PdfName.Version] = PdfName.Of(raised.ToString());
			return options;
		}
		return options with { Version = raised };
	}

	/// <summary>Removes every object nothing reaches, without gathering page changes in.</summary>
	/// <returns>How many objects were removed.</returns>
	private int RemoveUnused()
	{
		int removed = PdfObjectGraph.RemoveUnused(File);
		if (removed > 0)
		{
			// A cached writer's table would hold removed ids and answer for contents it can no longer name.
			_resourceWriter = null;
		}
		return removed;
	}

	// The parts of a document cut at the given page ranges, each made as ExtractPages makes one.
	private IEnumerable<PdfSplitPart> SplitCore(List<Range> ranges, PdfImportOptions? options)
	{
		for (int i = 0; i < ranges.Count; i++)
		{
			// Resolved against the page count when the part is reached, so pages removed after the
			// split call can make this throw.
			var (first, count) = ranges[i].GetOffsetAndLength(Pages.Count);
			// Each part is extracted only when the enumerator reaches it; parts never enumerated
			// are never built.
			yield return new PdfSplitPart(i, first, count, ExtractPages(Enumerable.Range(first, count), options));
		}
	}

	// The same with a name beside each part, that names one.
	private IEnumerable<PdfSplitPart> SplitNamed(List<(Range Pages, string? Name)> parts, PdfImportOptions? options)
	{
		for (int i = 0; i < parts.Count; i++)
		{
			var (first, count) = parts[i].Pages.GetOffsetAndLength(Pages.Count);
			yield return new PdfSplitPart(i, first, count, ExtractPages(Enumerable.Range(first, count), options))
			{
				Name = parts[i].Name
			};
		}
	}

	private static PdfDictionary ChildDictionary(PdfDictionary parent, PdfName key)
	{
		// When the entry is missing, a new empty dictionary is attached to parent, so this call
		// edits parent.
		if (parent.GetDictionary(key) is { } existing)
		{
			return existing;
		}

		var child = new PdfDictionary();
		parent[key] = child;
		return child;
	}
}
