/*
 * Copies pages, loose values and pages wrapped as form XObjects from a source document into a
 * target document, giving each indirect object it reaches a new target number. Begin resets the
 * per-call state. ImportPage, ImportValue and ImportAsForm then copy through CopyValue and
 * MapReference: each new object number is reserved as a null placeholder, the source value is
 * queued, and Drain fills the placeholders. Finish completes what depends on the whole set of
 * copied pages: links, named destinations, the structure tree, layers and bookmarks. The maps of
 * copied objects, pages and forms live across calls, and recorded edit stamps decide whether an
 * earlier copy may be reused. When source and target are the same document, references stay as
 * they are, except the objects that structure copying has to duplicate.
 */
using System.Globalization;
using System.Text;
using Garrarix.Pdf.Content;
using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Security;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Document;

/// <summary>
/// Copies pages and the indirect objects they reach from one document into another.
/// </summary>
sealed class PdfImporter
{
	/// <summary>
	/// Set once from the constructor. When true, MapReference returns source references unchanged
	/// except for annotations and tagged objects that structure copying reserves.
	/// </summary>
	readonly PdfDocument _target;
	readonly PdfDocument _source;
	readonly bool _sameFile;
	/// <summary>
	/// Source object numbers of embedded file streams, collected while dictionaries are copied and
	/// checked by PlainEmbeddedFile when the stream's number is mapped.
	/// </summary>
	readonly HashSet<int> _embeddedStreams = [];
	/// <summary>
	/// Source object number to its copy in the target, kept across calls. An entry is reused only
	/// when the target still holds that number and IsCurrent confirms the source object is
	/// unchanged.
	/// </summary>
	readonly Dictionary<int, PdfReference> _map = [];
	/// <summary>
	/// For each mapped number, the source object instance and its newest edit stamp when it was
	/// mapped. Validate compares both against the source to detect a replaced or edited object.
	/// </summary>
	readonly Dictionary<int, (PdfObject Value, long Stamp)> _stamps = [];
	/// <summary>
	/// Numbers confirmed unchanged, or entered into copying, during the current call. Begin and
	/// ImportAsForm clear it, so each call validates a number at most once.
	/// </summary>
	readonly HashSet<int> _current = [];
	/// <summary>
	/// Source page number to the newest target copy of that page, kept across calls. A page copied
	/// twice maps to its second copy.
	/// </summary>
	readonly Dictionary<int, PdfReference> _pages = [];
	/// <summary>
	/// Source pages copied since the last Begin. They drive structure rounds, FinishNames and
	/// FinishOutline.
	/// </summary>
	readonly HashSet<int> _callPages = [];
	/// <summary>
	/// Source annotation number to the number reserved for it on the page being copied. It takes
	/// precedence over _map, so popups, replies and structure references reach the copy made for
	/// this page. Later pages overwrite earlier entries.
	/// </summary>
	readonly Dictionary<int, PdfReference> _annotations = [];
	/// <summary>
	/// Source field number to its target field. Begin clears it, so widgets of one field share a
	/// field copy only within a single call.
	/// </summary>
	readonly Dictionary<int, PdfReference> _fields = [];
	/// <summary>
	/// Cache of ImportAsForm results per source page number, holding the page dictionary instance
	/// and its stamp. Validate clears it whenever a dependency turns out to be edited.
	/// </summary>
	readonly Dictionary<int, (PdfReference Reference, PdfDictionary Dictionary, long Stamp)> _forms = [];
	/// <summary>
	/// Values waiting to be copied into already reserved target numbers. Queuing rather than
	/// recursing through references keeps the recursion depth bounded by direct nesting, not by the
	/// length of reference chains.
	/// </summary>
	readonly Queue<(PdfObject? Value, int Number)> _queue = [];
	/// <summary>
	/// Links whose destination page slot is filled, or whose link is removed, in FinishLinks once
	/// the copied pages are known.
	/// </summary>
	readonly List<PendingLink> _pending = [];
	/// <summary>
	/// Last numeric suffix given to each structure ID, so renames across rounds keep counting
	/// upward instead of starting again at 2.
	/// </summary>
	readonly Dictionary<PdfString, int> _idSuffixes = [];
	PdfImportOptions _options = PdfImportOptions.Default;
	PdfImportReport _report = new();
	/// <summary>
	/// Target index of the page being imported, used in report entries. It stays -1 until the first
	/// page.
	/// </summary>
	int _pageIndex = -1;
	/// <summary>
	/// Null when reading order is not preserved or the source has no structure tree with a parent
	/// tree. Structure keys are then dropped rather than copied.
	/// </summary>
	StructureCopy? _structure;
	/// <summary>
	/// Source numbers that must get fresh copies for the current page, taken from TaggedReach. It
	/// is set only for the duration of ImportPage.
	/// </summary>
	HashSet<int>? _freshTagged;
	/// <summary>
	/// Set when a structure key on the current page could not be mapped. It makes ImportPage add
	/// one StructureDropped report for the page.
	/// </summary>
	bool _structureDropped;
	/// <summary>
	/// The source AcroForm defaults are merged into the target at most once per importer.
	/// </summary>
	bool _formDefaultsCopied;
	const int MaxOrderDepth = 32;
	const int MaxCompareNodes = 4096;
	static readonly PdfName SignatureValue = PdfName.Of("V");
	static readonly PdfName Appearance = PdfName.Of("AP");
	static readonly PdfName AppearanceState = PdfName.Of("AS");
	/// <summary>
	/// Field-level keys that are removed from a widget when it joins an existing field under the
	/// merge policy, so that the field's own values apply to it.
	/// </summary>
	static readonly PdfName[] FieldKeys =
	[
		DocumentNames.T, PdfName.Of("TU"), PdfName.Of("TM"), PdfName.Of("FT"), PdfName.Of("Ff"), SignatureValue,
		PdfName.Of("DV"), PdfName.Of("Opt"), PdfName.Of("MaxLen"), PdfName.Kids
	];
	static readonly PdfName RBGroups = PdfName.Of("RBGroups");
	/// <summary>
	/// Layers created since the last FinishLayers, each paired with its source number, so they can
	/// be placed in the target's order and radio groups.
	/// </summary>
	readonly List<(int Layer, PdfReference Reference)> _newLayers = [];
	readonly List<PendingName> _pendingNames = [];
	/// <summary>
	/// Names this importer has added to the target's named destinations. Links that use them can
	/// keep naming them.
	/// </summary>
	readonly HashSet<string> _namesAdded = new(StringComparer.Ordinal);
	/// <summary>
	/// Conflicting names that have already been reported, so each conflict is reported once.
	/// </summary>
	readonly HashSet<string> _namesResolved = new(StringComparer.Ordinal);
	NameIndex? _nameIndex;
	OutlineIndex? _outlineIndex;
	/// <summary>
	/// Set once bookmarks without a page have been settled, which happens at most once per
	/// importer.
	/// </summary>
	bool _outlineComplete;
	/// <summary>
	/// Count of leading source pages that have copies, valid for the source page count in
	/// _copiedPrefixOf (-1 before the first scan).
	/// </summary>
	int _copiedPrefix;
	int _copiedPrefixOf = -1;
	/// <summary>
	/// Source outline item, matched by identity, to its copy in the target, used to reuse or
	/// complete that copy on later imports.
	/// </summary>
	readonly Dictionary<PdfDictionary, (PdfDictionary Dictionary, PdfReference Reference)> _outlineCopies = new(ReferenceEqualityComparer.Instance);
	readonly HashSet<PdfDictionary> _outlinePlaceholders = new(ReferenceEqualityComparer.Instance);
	/// <summary>
	/// Kept pairs each source annotation with the number reserved for it. Local maps source
	/// annotation numbers on this page to those reservations for Popup, IRT and Parent entries.
	/// </summary>
	sealed record ReservedAnnotations(List<(PdfDictionary Dictionary, PdfReference Reference)> Kept, Dictionary<int, PdfReference> Local);
	/// <summary>
	/// Destination is the copied array whose first element is replaced by the page copy, or the
	/// link is removed, in FinishLinks.
	/// </summary>
	sealed record PendingLink(PdfArray Destination, int SourcePage, PdfReference Annotation, PdfArray PageAnnotations, int PageIndex);
	// A link that keeps its named destination until the page that name points at is known to be copied.
	sealed record PendingName(string Name, int SourcePage, PdfReference Annotation, PdfArray PageAnnotations, int PageIndex);
	/// <summary>
	/// _sameFile is set when the two documents compare equal, and it switches most of the copying
	/// to work within one file.
	/// </summary>
	public PdfImporter(PdfDocument target, PdfDocument source)
	{
		_target = target;
		_source = source;
		_sameFile = target == source;
	}
	internal PdfDocument Target => _target;
	internal PdfDocument Source => _source;
	/// <summary>
	/// Access is checked before any state changes, so a refused source leaves the importer as it
	/// was. The maps of objects, pages, forms and annotations are kept, so copies from earlier
	/// calls can be reused.
	/// </summary>
	public void Begin(PdfImportOptions options, PdfImportReport report)
	{
		CheckAccess();
		_source.RunCommitHooks();
		_current.Clear();
		_options = options;
		_report = report;
		_fields.Clear();
		_pending.Clear();
		_callPages.Clear();
		_newLayers.Clear();
		_pendingNames.Clear();
		// A new StructureCopy per call means each call writes its own structure elements and
		// parent tree entries.
		_structure = options.Structure == PdfStructurePolicy.PreserveReadingOrder
			? StructureCopy.For(this) : null;
	}
	/// <summary>
	/// Drain runs before returning, so every number reserved while copying the value holds its
	/// object.
	/// </summary>
	public PdfObject? ImportValue(PdfObject? value)
	{
		var result = CopyValue(value);
		Drain();
		return result;
	}
	/// <summary>
	/// The empty page dictionary is added first, so its reference exists before anything that has
	/// to point at the page is copied.
	/// </summary>
	public PdfPage ImportPage(PdfPage page, int targetIndex)
	{
		_pageIndex = targetIndex;
		_structureDropped = false;
		var source = page.Dictionary;
		var copy = new PdfDictionary();
		var reference = _target.File.Objects.Add(copy);
		if (!_sameFile)
		{
			// A page that was already copied in this call begins a new round of structure evidence.
			var sourceNumber = page.Reference.Id.Number;
			// A page already copied in this call finishes the structure collected so far and
			// starts a new StructureCopy whose round is limited to the pages added from here on.
			if (_structure is not null && _callPages.Contains(sourceNumber))
			{
				_structure.Finish();
				_structure = StructureCopy.For(this);
				_structure?.StartRound();
			}
			_structure?.AddPage(sourceNumber);
			// When the page was copied before, the tags it carries are collected before its
			// object number is handed to the new copy, so they are copied afresh for it.
			_freshTagged = _structure is not null && _pages.ContainsKey(sourceNumber)
				? TaggedReach(source) : null;
			// Overwriting the entry makes CopiedPage, links and bookmarks resolve to this newest
			// copy.
			_pages[sourceNumber] = reference;
			_callPages.Add(sourceNumber);
		}
		else if (_structure is not null)
		{
			var sourceNumber = page.Reference.Id.Number;
			// In the same file each copy gets its own annotation numbers, so the previous page's
			// reservations must not leak into this one.
			_annotations.Clear();
			_structure.StartRound();
			_structure.AddPage(sourceNumber);
			// In the same file a copied page would share its structure elements with the page
			// itself, so the tagged objects it reaches are collected and copied for it.
			_freshTagged = TaggedReach(source);
			_pages[sourceNumber] = reference;
		}
		// Annotations resolve Page entries and destinations, and a link's action may name the very
		// page being copied, so the page has to be registered before they are translated.
		var annotations = source.GetArray(DocumentNames.Annots);
		var reserved = annotations is null ? null : ReserveAnnotations(annotations);
		// Parent is not copied, Annots are rebuilt from the reserved annotations, and B is left
		// out. Every other entry is copied through CopyValue.
		foreach (var (key, value) in source)
		{
			if (key.Equals(PdfName.Parent) ||
				key.Equals(DocumentNames.Annots) ||
				key.Equals(DocumentNames.B))
				continue;
			// StructParents is remapped to a new parent tree key rather than copied. Without
			// structure copying, the key is dropped and the page is flagged.
			if (key.Equals(DocumentNames.StructParents))
			{
				if (_structure?.MapMarks(value) is { } marks)
					copy[key] = marks;
				else
					_structureDropped = true;
				continue;
			}
			copy[key] = CopyValue(value);
		}
		// Page attributes may be inherited rather than owned, so each one the page inherits is
		// written on the copy instead. An attribute the page defines itself is already in the copy.
		foreach (var key in DocumentNames.Inheritable)
		{
			if (source.ContainsKey(key))
				continue;
			if (Cos.Inherited(source, key) is { } inherited)
				copy[key] = CopyValue(inherited);
		}
		if (reserved is not null)
		{
			// An Annots array with no surviving annotation is left off the copy.
			var pageAnnotations = CopyAnnotations(reserved, reference);
			if (pageAnnotations.Count > 0)
				copy[DocumentNames.Annots] = pageAnnotations;
		}
		// Draining here fills the objects queued by this page before _freshTagged is cleared, so
		// they see the page's structure mapping.
		Drain();
		_freshTagged = null;
		// In the same file, structure is written after every page, and the next page starts a new
		// StructureCopy without the elements this one adopted.
		if (_sameFile && _structure is not null)
		{
			// A copied page adopts the structure elements it references, and the next one
			// must not inherit them.
			_structure.Finish();
			_structure = StructureCopy.For(this);
		}
		if (_structureDropped)
			_report.Add(PdfImportChangeKind.StructureDropped, targetIndex,
				$"Page {targetIndex + 1}: accessibility tags were not copied.");
		return new PdfPage(_target, copy, reference);
	}
	public void Finish()
	{
		// Links and names are settled first because they only need the final set of copied pages.
		// Each step below may reserve and queue more objects, and the Drain at the end fills them.
		FinishLinks();
		FinishNames();
		_structure?.Finish();
		_structure = null;
		FinishLayers();
		FinishOutline();
		Drain();
	}
	/// <summary>
	/// Copies a page into an external form XObject, reusing an earlier wrapping
	/// of the same page.
	/// </summary>
	public PdfReference ImportAsForm(PdfPage page)
	{
		CheckAccess();
		_source.RunCommitHooks();
		_current.Clear();
		var dictionary = page.Dictionary;
		var number = page.Reference.Id.Number;
		// The cached form is reused only when the page is the same dictionary instance and the
		// target still holds the form.
		if (_forms.TryGetValue(number, out var cached))
		{
			if (cached.Dictionary == dictionary && Exists(cached.Reference))
			{
				// Within a file the form shares the page's objects and stays valid. Across
				// documents the target holds a copy, so the form is remade once the page's
				// stamp or any of its inherited inputs has changed.
				if (_sameFile || (FormStamp(dictionary) <= cached.Stamp && FormInputsCurrent(dictionary)))
					return cached.Reference;
			}
			// A stale or removed form is forgotten before it is rebuilt.
			_forms.Remove(number);
		}
		// A form is made with default settings and a scratch report, and layers joining the
		// target from the page are reconciled once it is in place.
		_report = new PdfImportReport();
		_options = PdfImportOptions.Default;
		// With no StructureCopy, structure keys met while copying resources are dropped from the
		// form.
		_structure = null;
		_newLayers.Clear();
		// Stamps are not used within one file, so 0 is recorded there.
		var stamp = _sameFile ? 0L : FormStamp(dictionary);
		var form = new PdfDictionary
		{
			[PdfName.Type] = PdfName.XObject,
			[PdfName.Subtype] = DocumentNames.Form,
			[DocumentNames.BBox] = page.CropBox.ToPdfArray(),
		};
		if (Cos.Inherited(dictionary, PdfName.Resources) is { } resources)
			form[PdfName.Resources] = CopyValue(resources);
		if (dictionary[PdfName.Of("Group")] is { } group)
			form[PdfName.Of("Group")] = CopyValue(group);
		// The content is read decoded and handed to the target's resource writer together with the
		// form dictionary.
		var content = ReadContent(dictionary);
		var stream = _target.ResourceWriter.CreateStream(form, content);
		var reference = _target.File.Objects.Add(stream);
		Drain();
		FinishLayers();
		// The new stamp is recorded, so the form is rebuilt only after the page or its inherited
		// resources change.
		_forms[number] = (reference, dictionary, stamp);
		return reference;
	}
	/// <summary>
	/// Direct dictionaries and arrays are copied recursively. References go through MapReference,
	/// which reserves a number and queues the value instead of recursing into it.
	/// </summary>
	internal PdfObject? CopyValue(PdfObject? value)
	{
		if (value is PdfReference reference)
			return MapReference(reference);
		if (value is PdfDictionary dictionary)
			return CopyDictionary(dictionary);
		if (value is PdfArray array)
		{
			var result = new PdfArray();
			foreach (var item in array)
				result.Add(CopyValue(item));
			return result;
		}
		if (value is PdfStream stream)
		{
			var copy = CopyDictionary(stream.Dictionary);
			// Length is removed from the copied stream dictionary.
			copy.Remove(PdfName.Length);
			// A crypt filter belongs to the source file's encryption, so it is removed from the copy.
			if (stream.CryptFilterApplied &&
				PdfFileWriter.WithoutCryptFilter(copy, true) is { } withoutFilter)
				copy = withoutFilter;
			// Stream data held in memory is used through Own, which copies only a slice that does
			// not cover its whole array.
			if (!stream.IsDeferred)
				return new PdfStream(copy, Own(stream.RawData));
			// Bytes that are still read from the open source file are copied, so the copy does
			// not depend on that file staying open.
			return stream.Deferred.ReadsOpenFile
				? new PdfStream(copy, stream.CopyRawData())
				: new PdfStream(copy, stream.Deferred, null);
		}
		return value;
	}
	/// <summary>
	/// Exists filters out copies that the target has since removed, so a deleted page copy counts
	/// as not copied.
	/// </summary>
	internal PdfReference? CopiedPage(int sourceNumber)
	{
		// This map only ever holds page references.
		return _pages.TryGetValue(sourceNumber, out var copied) && Exists(copied) ? copied : null;
	}
	internal PdfReference? CopiedObject(int sourceNumber) =>
		// An annotation copied from the current page, or an object copied for a structure element,
		// takes precedence over an entry for the same number in the general map.
		_annotations.TryGetValue(sourceNumber, out var annotation) && Exists(annotation) ? annotation
		: _structure?.Fresh.TryGetValue(sourceNumber, out var fresh) == true && Exists(fresh) ? fresh
		: _map.TryGetValue(sourceNumber, out var copied) && Exists(copied) && IsCurrent(sourceNumber) ? copied
		: null;
	/// <summary>
	/// Registers an existing target object as the copy of a source object. The recorded stamp lets
	/// later imports reuse it until the source object is edited.
	/// </summary>
	internal void MapTo(PdfReference source, PdfReference target)
	{
		var value = source.Resolve();
		_map[source.Id.Number] = target;
		_stamps[source.Id.Number] = (value, PdfEditStamp.Newest(value));
	}
	/// <summary>
	/// A content array has its streams decoded and joined, with a newline after each so that tokens
	/// at a boundary stay apart. For example, parts "q" and "Q" give "q\nQ\n". Entries that are not
	/// streams are skipped, and a page without contents yields no bytes.
	/// </summary>
	static byte[] ReadContent(PdfDictionary page)
	{
		switch (page.Get(PdfName.Contents))
		{
			case PdfStream stream:
				return stream.ReadDecoded();
			case PdfArray parts:
			{
				using var buffer = new MemoryStream();
				foreach (var part in parts)
				{
					if (part.Resolve() is PdfStream segment)
					{
						buffer.Write(segment.ReadDecoded());
						buffer.WriteByte((byte)'\n');
					}
				}
				return buffer.ToArray();
			}
			default:
				return [];
		}
	}
	// A page's content and resources are the indirect objects whose edits most plausibly
	// change what a form renders, so a cached form is not reused once any of them has changed.
	static long PageStamp(PdfDictionary page)
	{
		var result = PdfEditStamp.Newest(page);
		foreach (var key in new[] { PdfName.Contents, PdfName.Resources })
		{
			// A reference that resolves to null adds nothing to the stamp.
			if (page[key] is PdfReference reference && reference.Resolve() is { } target && target is not PdfNull)
				result = Math.Max(result, PdfEditStamp.Newest(target));
			else if (page[key] is PdfArray parts)
			{
				// A direct array lists the indirect objects themselves, so each one counts.
				foreach (var part in parts)
				{
					if (part is PdfReference partReference && partReference.Resolve() is { } partTarget && partTarget is not PdfNull)
						result = Math.Max(result, PdfEditStamp.Newest(partTarget));
				}
			}
		}
		return result;
	}
	// A form copies the page's resources as well as its content, and the page may inherit
	// them from an ancestor, so the newest stamp under the inherited resources counts too.
	static long FormStamp(PdfDictionary page)
	{
		var result = PageStamp(page);
		var resources = Cos.Inherited(page, PdfName.Resources)?.Resolve();
		if (resources is null || resources is PdfNull)
			return result;
		return Math.Max(result, PdfEditStamp.Newest(resources));
	}
	/// <summary>
	/// IsCurrent walks each input and everything it reaches against the recorded stamps, so an edit
	/// anywhere below the resources invalidates the cached form.
	/// </summary>
	bool FormInputsCurrent(PdfDictionary page)
	{
		// The form takes /Resources and /Group from the page, so those are the inputs checked.
		var resources = Cos.Inherited(page, PdfName.Resources);
		if (resources is not null && !IsCurrent(resources))
			return false;
		var group = page[PdfName.Of("Group")];
		return group is null || IsCurrent(group);
	}

	// A segment that already owns its whole array is taken as it is, which avoids a second
	// copy of a raw region that can be megabytes large.
	static ReadOnlyMemory<byte> Own(ReadOnlyMemory<byte> data)
	{
		// A slice that does not start at 0 or does not span its array is copied on its own. A
		// 10-byte slice of a 1 MB buffer copies 10 bytes instead of keeping the whole buffer.
		if (!System.Runtime.InteropServices.MemoryMarshal.TryGetArray(data, out var segment) ||
			segment.Offset != 0 || segment.Count != segment.Array!.Length)
			return data.ToArray();
		return data;
	}

	// A locked encrypted file cannot be copied, and a file opened without owner access
	// must permit copying its content.
	void CheckAccess()
	{
		// Within one file nothing leaves the document, so no permission applies.
		if (_sameFile)
			return;
		if (_source.File.IsLocked)
			throw new NotSupportedException("Pages of a locked encrypted file cannot be copied: open it with its password or certificate first.");
		if (_source.File.Security is { IsUnlocked: true, HasOwnerAccess: false } security
			&& !security.Permissions.HasFlag(PdfPermissions.Copy))
			throw new PdfEncryptionException(
				"The source file was opened with a password that does not allow copying its content. "
				+ "Open it with the owner password to copy its pages.",
				PdfEncryptionError.OwnerAccessRequired);
	}
	/// <summary>
	/// Within one file every number is current. Otherwise a number confirmed in this call is
	/// accepted without walking again.
	/// </summary>
	bool IsCurrent(int number) =>
		_sameFile || _current.Contains(number) || Validate(null, number);

	/// <summary>
	/// True when the value and everything it reaches are unchanged since their
	/// objects were read, and therefore safe to reuse without copying again.
	/// </summary>
	bool IsCurrent(PdfObject? value) => _sameFile || Validate(value, -1);
	/// <summary>
	/// Walks depth-first, with an explicit stack, from a root value or a recorded number. A
	/// reference whose number has no record counts as current, because no earlier copy of it can be
	/// stale.
	/// </summary>
	bool Validate(PdfObject? root, int number)
	{
		var pending = new Stack<PdfObject>();
		if (root is not null)
			pending.Push(root);
		var checkedNumbers = new List<int>();
		var seen = new HashSet<int>();
		var visited = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
		Func<PdfObject, bool> enqueue = item =>
		{
			if (item is PdfReference or PdfDictionary or PdfArray or PdfStream)
				pending.Push(item);
			return true;
		};
		// A number already examined in this walk is not examined again. A recorded number is
		// reusable when its recorded object and stamp still match the source, and then what it
		// reaches is walked as well.
		Func<int, bool> numberCurrent = item =>
		{
			// Numbers in _current or already seen in this walk pass, which also ends the walk on
			// reference cycles.
			if (_current.Contains(item) || !seen.Add(item))
				return true;
			if (!_stamps.TryGetValue(item, out var recorded))
				return true;
			// The source holds a different instance under the number, or the recorded object has a
			// newer stamp: an earlier copy would show the old content.
			if (!_source.File.Objects.Contains(item) ||
				!ReferenceEquals(_source.File.Objects[item], recorded.Value) ||
				PdfEditStamp.Newest(recorded.Value) > recorded.Stamp)
				return false;
			checkedNumbers.Add(item);
			pending.Push(recorded.Value);
			return true;
		};
		if (number >= 0 && !numberCurrent(number))
			return Rejected();
		while (pending.TryPop(out var item))
		{
			switch (item)
			{
				case PdfReference reference:
					if (!numberCurrent(reference.Id.Number))
						return Rejected();
					break;
				case PdfStream stream:
					pending.Push(stream.Dictionary);
					break;
				case PdfDictionary dictionary:
					if (!visited.Add(dictionary))
						continue;
					foreach (var (_, child) in dictionary) enqueue(child);
					break;
				case PdfArray array:
					if (!visited.Add(array))
						continue;
					foreach (var child in array) enqueue(child);
					break;
			}
		}
		// Only a completed validation is reusable: an edited dependency returns earlier
		// and leaves nothing behind.
		foreach (var current in checkedNumbers)
			_current.Add(current);
		return true;

		// Every map entry not confirmed in this call is forgotten, along with all cached forms, so
		// edited objects are copied again. For example, if a page's font was edited, the next
		// MapReference for the font finds no entry and makes a new copy.
		bool Rejected()
		{
			foreach (var edited in _map.Keys.Where(n => !_current.Contains(n)).ToList())
			{
				_map.Remove(edited);
				_stamps.Remove(edited);
			}
			_forms.Clear();
			return false;
		}
	}
	/// <summary>
	/// The annotations a page carries, each with a reserved target number, so the page
	/// dictionary can be registered before any of them are translated.
	/// </summary>
	ReservedAnnotations ReserveAnnotations(PdfArray annotations)
	{
		var kept = new List<(PdfDictionary Dictionary, PdfReference Reference)>();
		var local = new Dictionary<int, PdfReference>();
		var droppedFields = new HashSet<string>(StringComparer.Ordinal);
		var dropped = 0;
		foreach (var item in annotations)
		{
			// Entries that do not resolve to a dictionary are skipped and get no reservation.
			if (item.Resolve() is not PdfDictionary annotation)
				continue;
			var subtype = annotation.GetName(PdfName.Subtype);
			if (DocumentNames.Widget.Equals(subtype))
			{
				// Under the Drop policy, widgets are left out, and the name of each root field
				// they belong to is reported once. An untitled root is reported with an empty
				// name.
				if (_options.FormFields == PdfFieldConflict.Drop)
				{
					var root = PdfFormFields.RootOf(annotation, -1).Item1;
					droppedFields.Add(Cos.Text(root.Get(DocumentNames.T)) ?? string.Empty);
					continue;
				}
			}
			else if (!DocumentNames.Link.Equals(subtype) && !_options.Annotations)
			{
				dropped++;
				continue;
			}
			// A null placeholder reserves the number, so the page and the other annotations can
			// point at this annotation before it is built.
			var reserved = _target.File.Objects.Add(PdfNull.Instance);
			if (item is PdfReference reference)
			{
				local[reference.Id.Number] = reserved;
				// Outside the same-file case without structure, the reservation also overrides the
				// general map, so references from other objects land on this page's copy.
				if (!_sameFile || _structure is not null)
					_annotations[reference.Id.Number] = reserved;
			}
			kept.Add((annotation, reserved));
		}
		foreach (var name in droppedFields)
			_report.Add(PdfImportChangeKind.FieldDropped, _pageIndex, $"Page {_pageIndex + 1}: form field \"{name}\" was left out.");
		if (dropped > 0)
			_report.Add(PdfImportChangeKind.AnnotationDropped, _pageIndex, $"Page {_pageIndex + 1}: {dropped} annotation(s) were left out.");
		return new ReservedAnnotations(kept, local);
	}
	/// <summary>
	/// Builds each kept annotation afresh and stores it under its reserved number, so references
	/// handed out earlier become valid.
	/// </summary>
	PdfArray CopyAnnotations(ReservedAnnotations reserved, PdfReference pageReference)
	{
		var (kept, local) = reserved;
		var result = new PdfArray();
		foreach (var (source, reference) in kept)
		{
			var subtype = source.GetName(PdfName.Subtype);
			var isWidget = DocumentNames.Widget.Equals(subtype);
			// A signed widget loses its signature, so its look goes with it.
			var clearSignature = isWidget && PdfFieldKinds.HasSignatureValue(source, !_sameFile);
			var copy = new PdfDictionary();
			foreach (var (key, value) in source)
			{
				if (key.Equals(DocumentNames.P))
					copy[key] = pageReference;
				else if (key.Equals(DocumentNames.Popup) || key.Equals(DocumentNames.IRT) || key.Equals(PdfName.Parent) && !isWidget)
				{
					if (value is PdfReference target && local.TryGetValue(target.Id.Number, out var mapped))
						copy[key] = mapped;
				}
				else if (key.Equals(PdfName.Parent))
					continue;
				else if (key.Equals(SignatureValue) && isWidget && PdfFieldKinds.IsSignature(source))
					continue;
				else if (clearSignature && (key.Equals(Appearance) || key.Equals(AppearanceState)))
					continue;
				else if (key.Equals(DocumentNames.StructParent))
				{
					if (_structure?.MapParent(value) is { } parent)
						copy[key] = parent;
					else
						_structureDropped = true;
				}
				else
					copy[key] = CopyValue(value);
			}
			_target.File.Objects.Set(reference.Id.Number, copy);
			// A link that MapLink refuses is removed from the target again and is left out of the
			// Annots array.
			if (DocumentNames.Link.Equals(subtype) && !MapLink(source, copy, reference, result))
			{
				_target.File.Objects.Remove(reference.Id.Number);
				_report.Add(PdfImportChangeKind.LinkDropped, _pageIndex, $"Page {_pageIndex + 1}: a link to another page was removed.");
			}
			else
			{
				// Widgets are attached to a target field only once their own copy is in place.
				if (isWidget)
					AttachWidget(source, copy, reference);
				if (clearSignature)
					_report.Add(PdfImportChangeKind.SignatureCleared, _pageIndex, $"Page {_pageIndex + 1}: a signature field was copied without its signature and shows an empty signature box.");
				result.Add(reference);
			}
		}
		return result;
	}
	/// <summary>
	/// Points a link at the copy of the page it names. Returns false when the link has to go.
	/// </summary>
	bool MapLink(PdfDictionary source, PdfDictionary copy, PdfReference annotation, PdfArray pageAnnotations)
	{
		// Within one file the pages a link names are still there, so its destination stays as
		// copied.
		if (_sameFile)
			return true;
		PdfObject? destination;
		PdfDictionary? action = null;
		// Dest takes precedence over an A entry. Only GoTo actions are examined, and other actions
		// stay as copied.
		if (source.Get(DocumentNames.Dest) is { } direct)
			destination = direct;
		else if (source.GetDictionary(DocumentNames.A) is { } goTo && DocumentNames.GoTo.Equals(goTo.GetName(DocumentNames.S)))
		{
			action = goTo;
			destination = goTo.Get(DocumentNames.D);
		}
		else
			return true;
		// Only destinations that resolve to an array starting with a page reference are rewritten.
		// The copy made by CopyValue holds null in place of that page, because MapReference never
		// copies pages.
		if (ExplicitDestination(destination) is not { Count: > 0 } explicitDestination
			|| explicitDestination[0] is not PdfReference page
			|| page.Resolve() is not PdfDictionary pageDictionary
			|| !Cos.IsType(pageDictionary, PdfName.Page))
			return true;
		if (_options.Links == PdfLinkPolicy.DropPageLinks)
			return false;
		// A named destination may keep its name. The copy then still names it, and FinishNames
		// defines that name in the target or removes the link.
		var name = NameOf(destination);
		if (name is not null && KeepsName(name))
		{
			_pendingNames.Add(new PendingName(name, page.Id.Number, annotation, pageAnnotations, _pageIndex));
			return true;
		}
		// The page is filled in once it is known whether it was copied.
		var mapped = new PdfArray { PdfNull.Instance };
		for (var index = 1; index < explicitDestination.Count; index++)
			mapped.Add(CopyValue(explicitDestination[index]));
		if (action is null)
			copy[DocumentNames.Dest] = mapped;
		else
		{
			// Copying a dictionary always gives a dictionary, so the cast holds.
			var copiedAction = (PdfDictionary)CopyValue(action)!;
			copiedAction[DocumentNames.D] = mapped;
			copy[DocumentNames.A] = copiedAction;
		}
		_pending.Add(new PendingLink(mapped, page.Id.Number, annotation, pageAnnotations, _pageIndex));
		return true;
	}
	/// <summary>
	/// _pages lives across calls, so a link finds its page when that page was copied by any import
	/// of this importer, not only the current call.
	/// </summary>
	void FinishLinks()
	{
		foreach (var link in _pending)
		{
			if (CopiedPage(link.SourcePage) is { } page)
				link.Destination[0] = page;
			else
				DropLink(link.Annotation, link.PageAnnotations, link.PageIndex);
		}
		_pending.Clear();
	}
	/// <summary>
	/// The link is taken out of its page's Annots array and its object is removed, so no dangling
	/// entry remains.
	/// </summary>
	void DropLink(PdfReference annotation, PdfArray pageAnnotations, int pageIndex)
	{
		pageAnnotations.Remove(annotation);
		_target.File.Objects.Remove(annotation.Id.Number);
		_report.Add(PdfImportChangeKind.LinkDropped, pageIndex, $"Page {pageIndex + 1}: a link to a page that was not copied was removed.");
	}
	/// <summary>The explicit destination array a destination resolves to in the source, named ones included.</summary>
	PdfArray? ExplicitDestination(PdfObject? destination)
	{
		var value = destination?.Resolve();
		if (value is PdfName or PdfString)
		{
			ReadOnlySpan<byte> key = value is PdfName name ? name.Bytes : ((PdfString)value).Bytes;
			var catalog = _source.File.Catalog;
			var found = value is PdfName ? catalog.GetDictionary(DocumentNames.Dests)?.Get(PdfName.Of(key)) : null;
			value = found ?? SourceTreeValue(key)?.Resolve();
		}
		if (value is PdfDictionary dictionary)
			value = dictionary.Get(DocumentNames.D);
		return value as PdfArray;
	}
	void AttachWidget(PdfDictionary source, PdfDictionary copy, PdfReference reference)
	{
		// A widget whose Parent is a field hangs under that field's copy. A widget without one is
		// itself a root field and is registered as such.
		if (source[PdfName.Parent] is PdfReference parent && parent.Resolve() is PdfDictionary)
		{
			var field = MapField(parent, 0);
			copy[PdfName.Parent] = field;
			AddKid(field, reference);
			return;
		}
		RegisterRoot(copy, reference, true);
	}
	// A field with widgets on several copied pages stays one field, so each source field is
	// copied once and every later widget is attached to that copy.
	PdfReference MapField(PdfReference field, int depth)
	{
		if (_sameFile)
			return field;
		if (_fields.TryGetValue(field.Id.Number, out var known))
			return known;
		var source = (PdfDictionary)field.Resolve()!;
		// Fields nested deeper than 64 levels are treated as roots, which bounds the recursion
		// over Parent chains.
		var hasParent = depth < 64 && source[PdfName.Parent] is PdfReference parent && parent.Resolve() is PdfDictionary;
		// Under the merge policy, an untitled-parent root field joins a target root field with the
		// same name, provided that field has Kids.
		if (!hasParent && _options.FormFields == PdfFieldConflict.Merge
			&& Cos.Text(source.Get(DocumentNames.T)) is { Length: > 0 } name
			&& PdfFormFields.FindRoot(_target, name) is { } existing
			&& existing.Resolve() is PdfDictionary existingField
			&& existingField.GetArray(PdfName.Kids) is not null)
		{
			_fields[field.Id.Number] = existing;
			_report.Add(PdfImportChangeKind.FieldMerged, _pageIndex, "Form field \"" + name + "\" joined the existing field of the same name.");
			return existing;
		}
		var copy = new PdfDictionary();
		var isSignature = PdfFieldKinds.IsSignature(source);
		foreach (var (key, value) in source)
		{
			if (key.Equals(PdfName.Kids) || key.Equals(PdfName.Parent))
				continue;
			if (isSignature && key.Equals(SignatureValue))
				continue;
			copy[key] = CopyValue(value);
		}
		// Kids starts empty and is filled as widgets and child fields of this call are attached to
		// it.
		copy[PdfName.Kids] = new PdfArray();
		var reference = _target.File.Objects.Add(copy);
		// Recorded before the parent is mapped, so a Parent chain that loops back to this field
		// returns this copy instead of recursing again.
		_fields[field.Id.Number] = reference;
		if (hasParent)
		{
			var parentCopy = MapField((PdfReference)source[PdfName.Parent]!, depth + 1);
			copy[PdfName.Parent] = parentCopy;
			AddKid(parentCopy, reference);
		}
		else
			RegisterRoot(copy, reference, false);
		return reference;
	}
	void RegisterRoot(PdfDictionary copy, PdfReference reference, bool isWidget)
	{
		var form = PdfFormFields.EnsureAcroForm(_target);
		CopyFormDefaults(form);
		var fields = form.GetArray(DocumentNames.Fields)!;
		var name = Cos.Text(copy.Get(DocumentNames.T));
		// A conflict exists only when a different root field in the target already uses the name.
		if (!string.IsNullOrEmpty(name) && PdfFormFields.FindRoot(_target, name) is { } existing && !existing.Equals(reference))
		{
			if (_sameFile && !isWidget)
				return;
			// Under the merge policy, a widget that is also a field loses its field keys and
			// becomes a plain kid of the existing field.
			if (isWidget && _options.FormFields == PdfFieldConflict.Merge
				&& existing.Resolve() is PdfDictionary existingField
				&& existingField.GetArray(PdfName.Kids) is { } kids)
			{
				foreach (var key in FieldKeys)
					copy.Remove(key);
				copy[PdfName.Parent] = existing;
				kids.Add(reference);
				_report.Add(PdfImportChangeKind.FieldMerged, _pageIndex, "Form field \"" + name + "\" joined the existing field of the same name.");
				return;
			}
			if (_options.FormFields == PdfFieldConflict.Fail)
				throw new InvalidOperationException("The form field name \"" + name + "\" is already used in the target document.");
			// Otherwise the copy is renamed to a name that is free in the target, and the rename
			// is reported.
			var free = PdfFormFields.FreeName(_target, name);
			copy[DocumentNames.T] = new PdfString(free);
			_report.Add(PdfImportChangeKind.FieldRenamed, _pageIndex, $"Form field \"{name}\" was renamed to \"{free}\".");
		}
		fields.Add(reference);
	}
	void CopyFormDefaults(PdfDictionary form)
	{
		// The defaults are merged the first time a root field is registered, and never within one
		// file.
		if (_formDefaultsCopied || _sameFile)
			return;
		_formDefaultsCopied = true;
		var source = _source.File.Catalog.GetDictionary(DocumentNames.AcroForm);
		if (source is null)
			return;
		// The default appearance is taken only when the target has none, and NeedAppearances is
		// only ever raised to true.
		if (!form.ContainsKey(DocumentNames.DA) && source[DocumentNames.DA] is { } appearance)
			form[DocumentNames.DA] = CopyValue(appearance);
		if (source.Get(DocumentNames.NeedAppearances) is PdfBoolean { Value: true })
			form[DocumentNames.NeedAppearances] = PdfBoolean.True;
		if (source.GetDictionary(DocumentNames.DR) is { } sourceResources)
		{
			var resources = form.GetDictionary(DocumentNames.DR);
			// An indirect default resource dictionary, or an indirect category below it, is
			// replaced by a direct dictionary from PdfPage.ShallowCopy before entries are added.
			// Only keys the target lacks are added.
			if (resources is null || form[DocumentNames.DR] is PdfReference)
			{
				resources = resources is null ? new PdfDictionary() : PdfPage.ShallowCopy(resources);
				form[DocumentNames.DR] = resources;
			}
			foreach (var (category, value) in sourceResources)
			{
				if (value.Resolve() is not PdfDictionary entries)
					continue;
				var target = resources.GetDictionary(category);
				if (target is null || resources[category] is PdfReference)
				{
					target = target is null ? new PdfDictionary() : PdfPage.ShallowCopy(target);
					resources[category] = target;
				}
				foreach (var (key, entry) in entries)
				{
					if (!target.ContainsKey(key))
						target[key] = CopyValue(entry);
				}
			}
		}
		// Draining fills the objects that the copied resources queued.
		Drain();
	}
	static void AddKid(PdfReference parent, PdfReference kid)
	{
		if (parent.Resolve() is not PdfDictionary dictionary)
			return;
		var kids = dictionary.GetArray(PdfName.Kids);
		if (kids is null)
		{
			kids = new PdfArray();
			dictionary[PdfName.Kids] = kids;
		}
		kids.Add(kid);
	}
	/// <summary>
	/// Copies entries one by one. Keys that need translation are remapped, and embedded file
	/// streams are noted before their references are copied.
	/// </summary>
	PdfDictionary CopyDictionary(PdfDictionary dictionary)
	{
		var copy = new PdfDictionary();
		foreach (var (key, value) in dictionary)
		{
			// Structure keys are remapped, not copied, whenever the files differ or structure is
			// being copied. An unmappable key is dropped and the page is flagged.
			if ((!_sameFile || _structure is not null)
				&& (key.Equals(DocumentNames.StructParent) || key.Equals(DocumentNames.StructParents)))
			{
				var mapped = _structure is null ? null
					: key.Equals(DocumentNames.StructParent) ? _structure.MapParent(value) : _structure.MapMarks(value);
				if (mapped is null)
				{
					_structureDropped = true;
					continue;
				}
				copy[key] = mapped;
				continue;
			}
			// Collection happens before CopyValue, so MapReference already sees the stream's
			// number when it decides on the plain form.
			if (EmbeddedFileStreams.IsStreamKey(key))
				EmbeddedFileStreams.Collect(key, value, _embeddedStreams);
			copy[key] = CopyValue(value);
		}
		return copy;
	}
	// An embedded file that the source encrypts differently from other streams is copied in
	// its plain form, unless it was edited since it was read.
	PdfObject? PlainEmbeddedFile(PdfObject? value, PdfReference reference)
	{
		if (value is PdfStream stream && _embeddedStreams.Contains(reference.Id.Number)
			&& _source.File.SecurityHandler is { EmbeddedFilesDiffer: true } handler
			&& !_source.File.TryGetEdit(reference.Id.Number, out _))
			return handler.AsEmbeddedFile(stream, reference.Id);
		return value;
	}
	/// <summary>
	/// Looks a number up in this order: the annotation reserved for this page, a fresh structure
	/// copy, a new fresh copy for tagged objects, the unchanged reference within one file, a
	/// current earlier copy, and finally a new copy.
	/// </summary>
	PdfObject? MapReference(PdfReference reference)
	{
		var number = reference.Id.Number;
		if ((!_sameFile || _structure is not null) && _annotations.TryGetValue(number, out var annotation) && Exists(annotation))
			return annotation;
		if (_structure is { } structure)
		{
			if (structure.Fresh.TryGetValue(number, out var fresh) && Exists(fresh))
				return fresh;
			if (_freshTagged?.Contains(number) == true)
			{
				// A tagged object reached from the page gets a separate copy per page copy,
				// recorded in Fresh, instead of reusing the general map.
				var tagged = _target.File.Objects.Add(PdfNull.Instance);
				structure.Fresh[number] = tagged;
				_queue.Enqueue((PlainEmbeddedFile(reference.Resolve(), reference), tagged.Id.Number));
				_report.ObjectsCopied++;
				return tagged;
			}
		}
		if (_sameFile)
			return reference;
		if (_map.TryGetValue(number, out var copied) && Exists(copied) && IsCurrent(number))
			return copied;
		// The number is marked current before copying, so validation during this call neither
		// rejects nor revisits it.
		_current.Add(number);
		var value = reference.Resolve();
		if (value is PdfNull)
			return PdfNull.Instance;
		var isLayer = false;
		if (value is PdfDictionary dictionary)
		{
			// Pages and the document tree are never copied through a reference.
			if (Cos.IsType(dictionary, PdfName.Page) || Cos.IsType(dictionary, PdfName.Pages) || Cos.IsType(dictionary, PdfName.Catalog))
				return PdfNull.Instance;
			// A structure element is replaced by its copy when StructureCopy has one, and by null
			// otherwise.
			if (StructureCopy.IsStructureNode(dictionary))
				return _structure?.Find(dictionary) is { } element ? element : PdfNull.Instance;
			if (Cos.IsType(dictionary, DocumentNames.OCG))
			{
				// A layer merged by name maps to the target's layer, and no copy is made.
				if (MergeLayer(dictionary, number) is { } existing)
				{
					_map[number] = existing;
					_stamps[number] = (value, PdfEditStamp.Newest(value));
					return existing;
				}
				isLayer = true;
			}
		}
		var plain = PlainEmbeddedFile(value, reference);
		// With sharing enabled, a stream equal to one already in the target's pool reuses that
		// object.
		var stream = _options.ShareResources ? plain as PdfStream : null;
		var shareable = stream is not null && PdfStreamPool.IsShareable(stream);
		if (shareable && _target.StreamPool.TryFind(stream!, out var shared) && Exists(shared))
		{
			_map[number] = shared;
			_stamps[number] = (value, PdfEditStamp.Newest(value));
			_report.ObjectsShared++;
			return shared;
		}
		// The number is reserved and mapped before the value is copied, so references back to it
		// from inside the value resolve to the same copy.
		var target = _target.File.Objects.Add(PdfNull.Instance);
		_map[number] = target;
		_stamps[number] = (value, PdfEditStamp.Newest(value));
		_queue.Enqueue((plain, target.Id.Number));
		_report.ObjectsCopied++;
		if (shareable)
			_target.StreamPool.Add(stream!, target);
		// A new layer is registered in the target's layer properties as soon as its number exists.
		if (isLayer)
			AddLayer((PdfDictionary)value!, number, target);
		return target;
	}
	bool Exists(PdfReference reference) => _target.File.Objects.Contains(reference.Id.Number);
	void Drain()
	{
		// Copying a queued value may queue more, so the loop runs until the reachable graph is
		// done. Each reservation is set exactly once.
		while (_queue.TryDequeue(out var next))
			_target.File.Objects.Set(next.Number, CopyValue(next.Value));
		_target.StreamPool.Settle();
	}
	static bool Holds(PdfArray? array, int number) =>
		array is not null && array.Any(item => item is PdfReference reference && reference.Id.Number == number);
	/// <summary>
	/// Returns the dictionary's array under the key, adding an empty one when there is none.
	/// </summary>
	static PdfArray Array(PdfDictionary dictionary, PdfName key)
	{
		if (dictionary.GetArray(key) is { } existing)
			return existing;
		var created = new PdfArray();
		dictionary[key] = created;
		return created;
	}
	/// <summary>An existing target layer with the same name, usage, intent and visibility, if layers are merged.</summary>
	PdfReference? MergeLayer(PdfDictionary layer, int sourceNumber)
	{
		if (_options.Layers != PdfLayerPolicy.MergeByName || Cos.Text(layer.Get(DocumentNames.Name)) is not { } name)
			return null;
		var layers = _target.File.Catalog.GetDictionary(DocumentNames.OCProperties)?.GetArray(DocumentNames.OCGs);
		if (layers is null)
			return null;
		// Visibility is compared between the layer's state in the source's default configuration
		// and the target layer's current state.
		var on = IsOn(SourceConfiguration(), sourceNumber);
		foreach (var item in layers)
		{
			if (item is PdfReference reference && reference.Resolve() is PdfDictionary existing
				&& Cos.Text(existing.Get(DocumentNames.Name)) == name
				&& SameValue(existing.Get(ViewerNames.Usage), layer.Get(ViewerNames.Usage))
				&& SameValue(existing.Get(ViewerNames.Intent), layer.Get(ViewerNames.Intent))
				&& _target.Layers.IsOn(reference) == on)
			{
				_report.Add(PdfImportChangeKind.LayerMerged, _pageIndex, "Layer \"" + name + "\" was mapped to the existing layer of the same name.");
				return reference;
			}
		}
		return null;
	}
	void AddLayer(PdfDictionary layer, int sourceNumber, PdfReference target)
	{
		var catalog = _target.File.Catalog;
		var properties = catalog.GetDictionary(DocumentNames.OCProperties);
		if (properties is null)
		{
			properties = new PdfDictionary();
			catalog[DocumentNames.OCProperties] = properties;
		}
		// The new layer joins OCGs, and an empty default configuration is created when the target
		// has none.
		Array(properties, DocumentNames.OCGs).Add(target);
		if (properties.GetDictionary(DocumentNames.D) is null)
			properties[DocumentNames.D] = new PdfDictionary();
		var configuration = SourceConfiguration();
		_target.Layers.SetOn(target, IsOn(configuration, sourceNumber));
		// Only auto-state usage entries of the source that list this layer are carried over, with
		// their event and category.
		foreach (var item in configuration?.GetArray(ViewerNames.AS) ?? new PdfArray())
		{
			if (item.Resolve() is PdfDictionary usage && usage.GetName(ViewerNames.Event) is { } trigger
				&& Holds(usage.GetArray(DocumentNames.OCGs), sourceNumber))
				_target.Layers.SetAutoState(target, trigger, true, usage.GetArray(ViewerNames.Category));
		}
		if (Holds(configuration?.GetArray(ViewerNames.Locked), sourceNumber))
			_target.Layers.SetMember(ViewerNames.Locked, target, true);
		_newLayers.Add((sourceNumber, target));
		var name = Cos.Text(layer.Get(DocumentNames.Name)) ?? string.Empty;
		_report.Add(PdfImportChangeKind.LayerAdded, _pageIndex, "Layer \"" + name + "\" was added.");
	}
	/// <summary>Places the layers added by this import in the target's layer order and radio groups.</summary>
	void FinishLayers()
	{
		if (_newLayers.Count == 0)
			return;
		// Keyed by source number, so the source order and radio groups can be translated.
		var added = _newLayers.ToDictionary(layer => layer.Layer, layer => layer.Reference);
		_newLayers.Clear();
		// AddLayer created both dictionaries, so they exist whenever layers were added.
		var configuration = _target.File.Catalog.GetDictionary(DocumentNames.OCProperties)!.GetDictionary(DocumentNames.D)!;
		var order = Array(configuration, DocumentNames.Order);
		var source = SourceConfiguration();
		var placed = new HashSet<int>();
		// The source order is filtered down to the added layers, keeping its nesting. Added layers
		// it does not mention are appended at the top level.
		if (source?.GetArray(DocumentNames.Order) is { } sourceOrder)
		{
			foreach (var item in FilterOrder(sourceOrder, 0, added, placed, new OrderWalk(), 0))
				order.Add(item);
		}
		foreach (var (number, reference) in added)
		{
			if (!placed.Contains(number))
				order.Add(reference);
		}
		// Radio groups keep only members that were added in this batch. Groups left empty are
		// skipped.
		foreach (var item in source?.GetArray(RBGroups) ?? new PdfArray())
		{
			if (item.Resolve() is not PdfArray group)
				continue;
			var mapped = new PdfArray();
			foreach (var member in group)
			{
				if (member is PdfReference memberReference && added.TryGetValue(memberReference.Id.Number, out var copy))
					mapped.Add(copy);
			}
			if (mapped.Count > 0)
				Array(configuration, RBGroups).Add(mapped);
		}
		// The source intent is used only when the target configuration has none.
		if (!configuration.ContainsKey(ViewerNames.Intent) && source?.Get(ViewerNames.Intent) is { } intent)
			configuration[ViewerNames.Intent] = CopyValue(intent);
	}
	/// <summary>The part of a source layer order that names added layers, keeping its nesting and labels.</summary>
	List<PdfObject> FilterOrder(PdfArray order, int start, Dictionary<int, PdfReference> added, HashSet<int> placed, OrderWalk walk, int depth)
	{
		var result = new List<PdfObject>();
		// Nesting deeper than MaxOrderDepth, or an array the walk refuses to enter, contributes
		// nothing.
		if (depth > MaxOrderDepth || !walk.Enter(order))
			return result;
		for (var index = start; index < order.Count; index++)
		{
			var item = order[index];
			if (item is PdfReference reference && reference.Resolve() is PdfDictionary)
			{
				// placed.Add makes a layer that appears twice in the order be placed only once.
				var kept = added.TryGetValue(reference.Id.Number, out var copy) && placed.Add(reference.Id.Number);
				if (kept)
					result.Add(copy!);
				// An unlabelled array right after a layer holds that layer's children.
				if (index + 1 < order.Count && order[index + 1].Resolve() is PdfArray children
					&& children.Count > 0 && children[0].Resolve() is not PdfString)
				{
					index++;
					var nested = FilterOrder(children, 0, added, placed, walk, depth + 1);
					if (nested.Count > 0)
					{
						if (kept)
							result.Add(new PdfArray(nested));
						else
							result.AddRange(nested);
					}
				}
			}
			else if (item.Resolve() is PdfArray group)
			{
				// A labelled group keeps its label as the first element, but only when some layer
				// inside it survives.
				var labelled = group.Count > 0 && group[0].Resolve() is PdfString;
				var nested = FilterOrder(group, labelled ? 1 : 0, added, placed, walk, depth + 1);
				if (nested.Count > 0)
					result.Add(labelled ? new PdfArray([CopyValue(group[0])!, .. nested]) : new PdfArray(nested));
			}
		}
		return result;
	}
	PdfDictionary? SourceConfiguration() =>
		_source.File.Catalog.GetDictionary(DocumentNames.OCProperties)?.GetDictionary(DocumentNames.D);
	/// <summary>
	/// With BaseState OFF, a layer is on only when listed in ON. Otherwise it is on unless listed
	/// in OFF. A missing configuration means on.
	/// </summary>
	static bool IsOn(PdfDictionary? configuration, int number) =>
		DocumentNames.OFF.Equals(configuration?.GetName(DocumentNames.BaseState))
			? Holds(configuration!.GetArray(DocumentNames.ON), number)
			: !Holds(configuration?.GetArray(DocumentNames.OFF), number);
	static bool SameValue(PdfObject? first, PdfObject? second)
	{
		// One budget is shared by reference across the whole recursion, so at most MaxCompareNodes
		// nodes are compared.
		var budget = MaxCompareNodes;
		return SameValue(first, second, 0, ref budget);
	}
	static bool SameValue(PdfObject? first, PdfObject? second, int depth, ref int budget)
	{
		first = first?.Resolve();
		second = second?.Resolve();
		// A missing value and a null value count as the same.
		var firstMissing = first is null or PdfNull;
		var secondMissing = second is null or PdfNull;
		if (firstMissing || secondMissing)
			return firstMissing && secondMissing;
		// Values nested deeper than 8 levels, or beyond the budget, count as different.
		if (depth > 8 || --budget < 0)
			return false;
		if (first is PdfDictionary leftDictionary && second is PdfDictionary rightDictionary)
		{
			if (leftDictionary.Count != rightDictionary.Count)
				return false;
			foreach (var (key, value) in leftDictionary)
			{
				if (!rightDictionary.ContainsKey(key) || !SameValue(value, rightDictionary[key], depth + 1, ref budget))
					return false;
			}
			return true;
		}
		if (first is PdfArray leftArray && second is PdfArray rightArray)
		{
			if (leftArray.Count != rightArray.Count)
				return false;
			for (var index = 0; index < leftArray.Count; index++)
			{
				if (!SameValue(leftArray[index], rightArray[index], depth + 1, ref budget))
					return false;
			}
			return true;
		}
		if (first is PdfReal leftReal && second is PdfReal rightReal)
			return leftReal.Value.Equals(rightReal.Value);
		return first!.Equals(second);
	}
	/// <summary>
	/// Empty strings and empty names count as unnamed.
	/// </summary>
	static string? NameOf(PdfObject? destination) =>
		destination?.Resolve() switch
		{
			PdfString text when !text.Bytes.IsEmpty => text.ToText(),
			PdfName name when !name.Bytes.IsEmpty => name.ToString(),
			_ => null,
		};
	/// <summary>
	/// Like ExplicitDestination, but without resolving names.
	/// </summary>
	static PdfArray? ExplicitValue(PdfObject? value)
	{
		var resolved = value?.Resolve();
		if (resolved is PdfDictionary dictionary)
			resolved = dictionary.Get(DocumentNames.D);
		return resolved as PdfArray;
	}
	/// <summary>True when a link may keep naming its destination, which the target then has to define.</summary>
	bool KeepsName(string name)
	{
		if (!_options.NamedDestinations)
			return false;
		// A name this importer added, or one the target does not use, can stay a name. A name the
		// target already uses is resolved to the page directly, and that is reported once.
		if (_namesAdded.Contains(name) || !TargetUses(name))
			return true;
		if (_namesResolved.Add(name))
			_report.Add(PdfImportChangeKind.NamedDestinationResolved, _pageIndex, "The named destination \"" + name + "\" is already used in the target; links to it point at the page directly.");
		return false;
	}
	bool TargetUses(string name) =>
		_target.DestinationNames.Contains(name) ||
		(_target.File.Catalog.GetDictionary(DocumentNames.Dests)?.ContainsKey(PdfName.Of(name)) ?? false);
	void FinishNames()
	{
		var entries = new List<(string Name, PdfObject Value)>();
		var names = new HashSet<string>(StringComparer.Ordinal);
		foreach (var pending in _pendingNames)
		{
			// A named link whose page was never copied is removed. Otherwise the name is defined
			// once, pointing at the page copy, unless this importer defined it earlier.
			if (CopiedPage(pending.SourcePage) is null)
				DropLink(pending.Annotation, pending.PageAnnotations, pending.PageIndex);
			else if (!_namesAdded.Contains(pending.Name) && !names.Contains(pending.Name)
				&& SourceName(pending.Name) is { } destination && MapExplicit(destination) is { } mapped)
			{
				entries.Add((pending.Name, mapped));
				names.Add(pending.Name);
			}
		}
		_pendingNames.Clear();
		// Names that point at the copied pages come along even when no copied link uses them.
		if (_options.NamedDestinations && !_sameFile && _callPages.Count > 0)
		{
			var index = Names();
			foreach (var page in _callPages)
			{
				if (!index.ByPage.TryGetValue(page, out var onPage))
					continue;
				foreach (var (name, destination) in onPage)
				{
					if (_namesAdded.Contains(name) || names.Contains(name))
						continue;
					if (TargetUses(name))
					{
						if (_namesResolved.Add(name))
							_report.Add(PdfImportChangeKind.NamedDestinationResolved, -1, "The named destination \"" + name + "\" is already used in the target; links and bookmarks to it point at the page directly.");
					}
					else if (MapExplicit(destination) is { } mapped)
					{
						entries.Add((name, mapped));
						names.Add(name);
					}
				}
			}
		}
		if (entries.Count == 0)
			return;
		// All new names are added in one batch and only then recorded as added.
		_target.DestinationNames.Add(entries);
		_namesAdded.UnionWith(names);
	}
	/// <summary>
	/// The string key is tried before the name key.
	/// </summary>
	PdfArray? SourceName(string name) =>
		ExplicitDestination(new PdfString(name)) ?? ExplicitDestination(PdfName.Of(name));
	/// <summary>
	/// Latin-1 maps each byte to one character, so the key matches the ByKey entries built the same
	/// way.
	/// </summary>
	PdfObject? SourceTreeValue(ReadOnlySpan<byte> key) =>
		Names().ByKey.GetValueOrDefault(Encoding.Latin1.GetString(key));
	NameIndex Names()
	{
		var catalog = _source.File.Catalog;
		var tree = catalog.GetDictionary(DocumentNames.Names)?.GetDictionary(DocumentNames.Dests);
		var legacy = catalog.GetDictionary(DocumentNames.Dests);
		// The index is rebuilt only when the tree or the legacy dictionary changed instance or
		// stamp.
		if (_nameIndex is { } cached && cached.IsFor(tree, legacy))
			return cached;
		return _nameIndex = NameIndex.Build(tree, legacy);
	}
	/// <summary>
	/// Returns null unless the destination starts with a page that has a copy. The remaining
	/// operands are copied as they are.
	/// </summary>
	PdfArray? MapExplicit(PdfArray destination)
	{
		if (destination.Count == 0 || destination[0] is not PdfReference page || CopiedPage(page.Id.Number) is not { } copied)
			return null;
		var result = new PdfArray { copied };
		for (var index = 1; index < destination.Count; index++)
			result.Add(CopyValue(destination[index]));
		return result;
	}
	PdfObject? MapDestination(PdfObject destination)
	{
		var name = NameOf(destination);
		// Names this importer defined stay names. Anything else is resolved and pointed at the
		// page copy.
		if (name is not null && _namesAdded.Contains(name))
			return CopyValue(destination.Resolve());
		return ExplicitDestination(destination) is { } explicitDestination ? MapExplicit(explicitDestination) : null;
	}
	/// <summary>The source page number a bookmark points at, or -1.</summary>
	int TargetPageOf(PdfDictionary item)
	{
		// Returns the source page's object number, or -1 when the destination cannot be resolved
		// or does not start with a page reference.
		var destination = item.Get(DocumentNames.Dest);
		if (destination is null && item.GetDictionary(DocumentNames.A) is { } action && DocumentNames.GoTo.Equals(action.GetName(DocumentNames.S)))
			destination = action.Get(DocumentNames.D);
		return ExplicitDestination(destination) is { Count: > 0 } explicitDestination && explicitDestination[0] is PdfReference page
			? page.Id.Number : -1;
	}
	/// <summary>
	/// Appends the bookmarks of the copied pages under this document's own outline.
	/// </summary>
	void FinishOutline()
	{
		// Bookmarks are copied only across files, when the options ask for them, and after at
		// least one page was copied in this call.
		if (!_options.Bookmarks || _sameFile || _callPages.Count == 0)
			return;
		var root = _source.File.Catalog.GetDictionary(AnnotationNames.Outlines);
		if (root is null)
			return;
		// The flattening is cached per root and rebuilt only when the outline changes, so
		// importing a page at a time stays linear.
		var index = _outlineIndex is { } cached && cached.IsFor(root)
			? cached : _outlineIndex = OutlineIndex.Build(root, TargetPageOf);
		// Once every source page has a copy, bookmarks without a page are decided for good,
		// and that happens once per importer.
		var settle = !_outlineComplete && AllSourcePagesCopied();
		if (settle)
			_outlineComplete = true;
		// The bookmarks whose destinations point at a page copied in this call are selected.
		var selected = new HashSet<int>();
		foreach (var page in _callPages)
		{
			if (index.ByPage.TryGetValue(page, out var under))
				selected.UnionWith(under);
		}
		if (settle)
		{
			// Pageless bookmarks are selected only on the settling pass, and only when they were
			// not copied before.
			foreach (var node in index.NoPage)
			{
				if (AnchorOf(index.Nodes[node].Dictionary) is null)
					selected.Add(node);
			}
		}
		if (selected.Count == 0)
			return;
		// The selected nodes are closed over their ancestors, so the copy keeps its nesting,
		// and everything is resolved in one pass in document order.
		var included = new HashSet<int>();
		foreach (var node in selected)
		{
			// Walks up parents until it reaches the top or a node already included, which closes
			// the selection over ancestors.
			for (var at = node; at >= 0 && included.Add(at); at = index.Nodes[at].Parent) { }
		}
		var ordered = included.ToList();
		// Positions follow a preorder walk, so sorting them restores document order, and a parent
		// comes before its children.
		ordered.Sort();
		var copies = new Dictionary<int, PdfOutline.OutlineCopy>();
		var placeholders = new Dictionary<int, (PdfDictionary Dictionary, PdfReference Reference, List<PdfOutline.OutlineCopy> Children)>();
		var roots = new List<PdfOutline.OutlineCopy>();
		var copied = new HashSet<int>();
		foreach (var node in ordered)
		{
			var (item, parent, page) = index.Nodes[node];
			if (AnchorOf(item) is { } anchor)
			{
				// A bookmark copied by an earlier import is reused, and completed when it was
				// only a placeholder so far.
				if (!selected.Contains(node) || FillPlaceholder(item, anchor.Dictionary, page))
				{
					placeholders[node] = (anchor.Dictionary, anchor.Reference, []);
					continue;
				}
			}
			var copy = new PdfOutline.OutlineCopy(CopyItem(item, page), []);
			copies[node] = copy;
			// An ancestor copied only to keep the nesting still waits for its own page.
			if (!selected.Contains(node) && page >= 0)
				copied.Add(node);
			// Each copy is attached to its parent's new copy or to its reused parent, and
			// otherwise it becomes a top-level bookmark.
			if (parent >= 0 && copies.TryGetValue(parent, out var above))
				above.Children.Add(copy);
			else if (parent >= 0 && placeholders.TryGetValue(parent, out var below))
				below.Children.Add(copy);
			else
				roots.Add(copy);
		}
		_target.Outline.AppendCopies(roots, [.. placeholders.Values]);
		foreach (var (position, copy) in copies)
		{
			// Only copies that came back with a reference are remembered for later imports.
			if (copy.Reference is not null)
			{
				// The source item owns the copy, so the written result is remembered against it.
				var owner = index.Nodes[position].Dictionary;
				_outlineCopies[owner] = (copy.Dictionary, copy.Reference);
				// Only a bookmark that still lacks its destination is a placeholder.
				if (copied.Contains(position))
					_outlinePlaceholders.Add(owner);
				else
					_outlinePlaceholders.Remove(owner);
			}
		}
	}
	/// <summary>True once every page the source declares has a copy. Pages are usually copied as a
	/// prefix, so the prefix scan is linear across every call, and it starts over when the
	/// source's page count changed.</summary>
	bool AllSourcePagesCopied()
	{
		var pages = _source.Pages;
		if (_copiedPrefixOf != pages.Count)
		{
			_copiedPrefixOf = pages.Count;
			_copiedPrefix = 0;
		}
		// For example, with 10 source pages of which the first 4 were copied earlier, the scan
		// resumes at index 4 rather than at 0.
		while (_copiedPrefix < pages.Count && _pages.ContainsKey(pages[_copiedPrefix].Reference.Id.Number))
			_copiedPrefix++;
		return _copiedPrefix == pages.Count;
	}
	/// <summary>The copy recorded for an item on an earlier import, or null when none exists or the
	/// target no longer holds that copy under its number.</summary>
	(PdfDictionary Dictionary, PdfReference Reference)? AnchorOf(PdfDictionary item)
	{
		if (!_outlineCopies.TryGetValue(item, out var copy)
			|| !Exists(copy.Reference) || !ReferenceEquals(_target.File.Objects[copy.Reference.Id.Number], copy.Dictionary))
			return null;
		return copy;
	}

	/// <summary>Completes a bookmark copied while its page had no counterpart and removes it from
	/// the placeholders.</summary>
	bool FillPlaceholder(PdfDictionary item, PdfDictionary copy, int page)
	{
		if (!_outlinePlaceholders.Remove(item))
			return false;
		// A copy that has gained a destination since then is left as it is.
		if (copy.ContainsKey(DocumentNames.Dest) || copy.ContainsKey(DocumentNames.A))
			return false;
		CopyTarget(item, copy, page);
		return true;
	}
	PdfDictionary CopyItem(PdfDictionary item, int page)
	{
		// A missing title becomes an empty string.
		var copy = new PdfDictionary { [AnnotationNames.Title] = CopyValue(item.Get(AnnotationNames.Title) ?? new PdfString("")) };
		foreach (var key in new PdfName[] { AnnotationNames.C, PdfName.Of("F") })
		{
			if (item.Get(key) is { } value)
				copy[key] = CopyValue(value);
		}
		// An open bookmark with a positive Count is marked open with a count of 1. A closed or
		// missing Count is left out.
		if (item.GetInt(PdfName.Count, 0) > 0)
			copy[PdfName.Count] = PdfInteger.Of(1);
		CopyTarget(item, copy, page);
		return copy;
	}
	void CopyTarget(PdfDictionary item, PdfDictionary copy, int page)
	{
		if (item.Get(DocumentNames.Dest) is { } destination)
		{
			// A Dest is mapped for pageless bookmarks and for those whose page was copied in this
			// call.
			if (page < 0 || _callPages.Contains(page))
			{
				if (MapDestination(destination) is { } mapped)
					copy[DocumentNames.Dest] = mapped;
			}
		}
		else if (item.GetDictionary(DocumentNames.A) is { } action)
		{
			if (DocumentNames.GoTo.Equals(action.GetName(DocumentNames.S)))
			{
				// A GoTo action whose destination cannot be mapped is left out: the bookmark
				// still appears, it simply has no destination.
				if (action.Get(DocumentNames.D) is { } actionDestination && _callPages.Contains(page))
				{
					if (MapDestination(actionDestination) is { } mapped)
					{
						var copiedAction = new PdfDictionary
						{
							[DocumentNames.S] = DocumentNames.GoTo,
							[DocumentNames.D] = mapped,
						};
						copy[DocumentNames.A] = copiedAction;
					}
				}
			}
			else
			{
				// Any other action is kept as it stands.
				copy[DocumentNames.A] = CopyValue(action)!;
			}
		}
	}
	/// <summary>
	/// The indirect objects reached from a page that carry structure entries, together with
	/// every indirect object on the way to them, or null when the page reaches none.
	/// </summary>
	static HashSet<int>? TaggedReach(PdfDictionary page)
	{
		// taggedBy records, for each indirect object, the indirect objects that referenced it.
		// tagged lists objects whose dictionaries carry structure keys.
		var taggedBy = new Dictionary<int, List<int>>();
		var tagged = new List<int>();
		var visited = new HashSet<int>();
		var pending = new Stack<(PdfObject Value, int Owner)>();
		// The walk starts from the page's own entries, leaving out Parent and StructParents, and
		// from the attributes it inherits.
		foreach (var (key, value) in page)
		{
			if (key.Equals(PdfName.Parent) || key.Equals(DocumentNames.StructParents))
				continue;
			pending.Push((value, -1));
		}
		foreach (var key in DocumentNames.Inheritable)
		{
			if (!page.ContainsKey(key) && Cos.Inherited(page, key) is { } value)
				pending.Push((value, -1));
		}
		while (pending.TryPop(out var next))
		{
			if (next.Value is PdfReference reference)
			{
				var number = reference.Id.Number;
				// Only references met inside another indirect object record an owner. References
				// directly on the page have none.
				if (next.Owner >= 0)
				{
					if (!taggedBy.TryGetValue(number, out var owner))
						taggedBy[number] = owner = [];
					owner.Add(next.Owner);
				}
				// Each indirect object is visited once, and its contents are walked with its own
				// number as owner.
				if (visited.Add(number))
					Visit(reference.Resolve(), number);
			}
			else
				Visit(next.Value, next.Owner);
		}
		if (tagged.Count == 0)
			return null;
		// Follows owners upward from each tagged object. For example, if the page's resources
		// reach form 20, which references form 21 carrying StructParents, the result is {21, 20}.
		var result = new HashSet<int>();
		var reachable = new Stack<int>(tagged);
		while (reachable.TryPop(out var number))
		{
			if (!result.Add(number))
				continue;
			if (taggedBy.TryGetValue(number, out var owners))
			{
				foreach (var owner in owners)
					reachable.Push(owner);
			}
		}
		return result;

		void Visit(PdfObject? value, int owner)
		{
			switch (value)
			{
				case PdfStream stream:
					VisitDictionary(stream.Dictionary, owner);
					return;
				case PdfDictionary dictionary:
					VisitDictionary(dictionary, owner);
					return;
				case PdfArray array:
					foreach (var item in array)
						pending.Push((item, owner));
					return;
				default:
					return;
			}

			void VisitDictionary(PdfDictionary dictionary, int owner)
			{
				// Pages, the page tree, the catalog and structure nodes end the walk.
				if (IsNeverCopied(dictionary))
					return;
				foreach (var (key, child) in dictionary)
				{
					// A structure key marks the owning indirect object as tagged. A dictionary
					// reached directly from the page has no owner and adds nothing.
					if (key.Equals(DocumentNames.StructParent) || key.Equals(DocumentNames.StructParents))
					{
						if (owner >= 0)
							tagged.Add(owner);
						continue;
					}
					// A /Parent entry leads back up a tree, so following it would sweep in
					// objects that belong to other pages.
					if (key.Equals(PdfName.Parent))
						continue;
					pending.Push((child, owner));
				}
			}
		}
	}
	/// <summary>
	/// Dictionaries that are never copied, so collecting structure through them would
	/// describe far more than the target page uses.
	/// </summary>
	static bool IsNeverCopied(PdfDictionary dictionary) =>
		Cos.IsType(dictionary, PdfName.Page) ||
		Cos.IsType(dictionary, PdfName.Pages) ||
		Cos.IsType(dictionary, PdfName.Catalog) ||
		StructureCopy.IsStructureNode(dictionary);

	/// <summary>The source's named destinations, indexed by key and by the page they point at.</summary>
	sealed class NameIndex
	{
		const int MaxDepth = 32;
		PdfDictionary? _tree;
		long _treeStamp;
		PdfDictionary? _legacy;
		long _legacyStamp;
		/// <summary>
		/// Keyed by the Latin-1 text of the raw key bytes, and the first value for a key wins.
		/// </summary>
		public Dictionary<string, PdfObject> ByKey { get; } = new(StringComparer.Ordinal);
		/// <summary>
		/// Named destinations grouped by the source page object their explicit destination starts
		/// with.
		/// </summary>
		public Dictionary<int, List<(string Name, PdfArray Destination)>> ByPage { get; } = [];
		public static NameIndex Build(PdfDictionary? tree, PdfDictionary? legacy)
		{
			var index = new NameIndex
			{
				_tree = tree,
				_treeStamp = tree?.Stamp ?? 0,
				_legacy = legacy,
				_legacyStamp = legacy?.Stamp ?? 0,
			};
			var seen = new HashSet<string>(StringComparer.Ordinal);
			var entries = new List<(string Name, PdfObject Value)>();
			if (tree is not null)
			{
				var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
				var pending = new Stack<(PdfDictionary Node, int Depth)>();
				pending.Push((tree, 0));
				while (pending.Count > 0)
				{
					var (node, depth) = pending.Pop();
					if (!visited.Add(node))
						continue;
					if (node.GetArray(DocumentNames.Names) is { } names)
					{
						// Names arrays alternate keys and values. A trailing unpaired entry and
						// non-string keys are skipped.
						for (var at = 0; at + 1 < names.Count; at += 2)
						{
							if (names.Get(at) is not PdfString key)
								continue;
							index.ByKey.TryAdd(Encoding.Latin1.GetString(key.Bytes), names[at + 1]);
							var text = key.ToText();
							// Names are also compared as decoded text, first occurrence first, so
							// a name that appears twice is indexed by page once.
							if (seen.Add(text))
								entries.Add((text, names[at + 1]));
						}
					}
					// Nodes deeper than MaxDepth are read but their kids are not followed. The
					// visited set ends loops in the tree.
					if (depth < MaxDepth && node.GetArray(PdfName.Kids) is { } kids)
					{
						// Kids are pushed in reverse, so they are popped left to right and
						// first-wins follows tree order.
						for (var at = kids.Count - 1; at >= 0; at--)
						{
							if (kids[at].Resolve() is PdfDictionary kid)
								pending.Push((kid, depth + 1));
						}
					}
				}
			}
			if (legacy is not null)
			{
				foreach (var (name, value) in legacy)
				{
					// Legacy Dests entries count only for names the name tree does not already
					// hold.
					if (seen.Add(name.ToString()))
						entries.Add((name.ToString(), value));
				}
			}
			foreach (var (name, value) in entries)
			{
				if (ExplicitValue(value) is { Count: > 0 } destination && destination[0] is PdfReference page)
				{
					if (!index.ByPage.TryGetValue(page.Id.Number, out var onPage))
						index.ByPage[page.Id.Number] = onPage = [];
					onPage.Add((name, destination));
				}
			}
			return index;
		}
		public bool IsFor(PdfDictionary? tree, PdfDictionary? legacy) =>
			tree == _tree && (tree?.Stamp ?? 0) == _treeStamp &&
			legacy == _legacy && (legacy?.Stamp ?? 0) == _legacyStamp;
	}

	/// <summary>The source outline flattened in document order, with each node's parent and page.</summary>
	sealed class OutlineIndex
	{
		const int MaxDepth = 256;
		PdfDictionary _root = null!;
		long _stamp;
		public List<(PdfDictionary Dictionary, int Parent, int Page)> Nodes { get; } = [];
		public Dictionary<int, List<int>> ByPage { get; } = [];
		public List<int> NoPage { get; } = [];
		/// <summary>
		/// Builds a preorder list. Each node's Parent is the position of its parent in Nodes, -1
		/// for top-level items, and Page comes from pageOf.
		/// </summary>
		public static OutlineIndex Build(PdfDictionary root, Func<PdfDictionary, int> pageOf)
		{
			var index = new OutlineIndex { _root = root, _stamp = root.Stamp };
			// The root and every item are entered once, so an outline that loops back lists each
			// item only once.
			var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance) { root };
			var stack = new Stack<(PdfDictionary Item, int Parent, int Depth)>();
			PushChildren(root, -1, 0);
			while (stack.Count > 0)
			{
				var (item, parent, depth) = stack.Pop();
				var page = pageOf(item);
				var position = index.Nodes.Count;
				index.Nodes.Add((item, parent, page));
				if (page < 0)
					index.NoPage.Add(position);
				else
				{
					if (!index.ByPage.TryGetValue(page, out var onPage))
						index.ByPage[page] = onPage = [];
					onPage.Add(position);
				}
				// Items at MaxDepth are listed, but their children are not.
				if (depth + 1 < MaxDepth)
					PushChildren(item, position, depth + 1);
			}
			return index;

			void PushChildren(PdfDictionary node, int parentPosition, int childDepth)
			{
				var children = PdfOutline.Children(node);
				// Children are pushed in reverse, so siblings come out in document order.
				for (var at = children.Count - 1; at >= 0; at--)
				{
					if (visited.Add(children[at].Item2))
						stack.Push((children[at].Item2, parentPosition, childDepth));
				}
			}
		}
		public bool IsFor(PdfDictionary root) => root == _root && root.Stamp == _stamp;
	}

	/// <summary>
	/// Copies the structure elements the copied pages use, and writes them into the target's
	/// structure tree together with their parent tree entries, IDs, role and class maps.
	/// </summary>
	internal sealed class StructureCopy
	{
		const int MaxDepth = 256;
		const int MaxLocalWalk = 10000;
		static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot");
		static readonly PdfName StructElem = PdfName.Of("StructElem");
		static readonly PdfName ParentTree = PdfName.Of("ParentTree");
		static readonly PdfName ParentTreeNextKey = PdfName.Of("ParentTreeNextKey");
		static readonly PdfName RoleMap = PdfName.Of("RoleMap");
		static readonly PdfName ClassMap = PdfName.Of("ClassMap");
		static readonly PdfName Namespaces = PdfName.Of("Namespaces");
		static readonly PdfName MarkInfo = PdfName.Of("MarkInfo");
		static readonly PdfName Marked = PdfName.Of("Marked");
		static readonly PdfName K = PdfName.Of("K");
		static readonly PdfName Pg = PdfName.Of("Pg");
		static readonly PdfName Obj = PdfName.Of("Obj");
		static readonly PdfName Stm = PdfName.Of("Stm");
		static readonly PdfName Mcr = PdfName.Of("MCR");
		static readonly PdfName Objr = PdfName.Of("OBJR");
		static readonly PdfName Document = PdfName.Of("Document");
		static readonly PdfName Id = PdfName.Of("ID");
		static readonly PdfName A = PdfName.Of("A");
		static readonly PdfName C = PdfName.Of("C");
		static readonly PdfName Headers = PdfName.Of("Headers");
		readonly PdfImporter _importer;
		readonly PdfDictionary _sourceRoot;
		/// <summary>
		/// The source parent tree is read once, when the copy is made.
		/// </summary>
		readonly SortedDictionary<long, PdfObject> _sourceParents;
		PdfDictionary? _targetRoot;
		PdfReference? _targetDocument;
		/// <summary>
		/// Pages of the current round. When a round exists, only copies of these pages count; null
		/// means any copied page counts.
		/// </summary>
		HashSet<int>? _roundPages;
		bool _pagelessReported;
		/// <summary>
		/// Source element, by identity, to its reserved or existing target reference.
		/// </summary>
		readonly Dictionary<PdfDictionary, PdfReference> _elements = new(ReferenceEqualityComparer.Instance);
		/// <summary>
		/// Elements in the order they were reserved: ancestors before descendants. Finish writes
		/// them in this order.
		/// </summary>
		readonly List<PdfDictionary> _order = [];
		/// <summary>
		/// Parent tree entries to add to the target, keyed by newly allocated numbers.
		/// </summary>
		readonly List<(long Key, PdfObject Value)> _newParents = [];
		/// <summary>
		/// Tops of Parent cycles, which Finish places directly under the document.
		/// </summary>
		readonly HashSet<PdfDictionary> _forcedTop = new(ReferenceEqualityComparer.Instance);
		/// <summary>
		/// -1 until NextKey first reads the target's parent tree.
		/// </summary>
		long _nextKey = -1;
		/// <summary>
		/// Cached results of WalkLocal per element.
		/// </summary>
		readonly Dictionary<PdfDictionary, bool> _local = new(ReferenceEqualityComparer.Instance);
		// Copies in the same file that stay beside their source element under the source's parent.
		readonly List<(PdfDictionary Parent, PdfDictionary Element, PdfReference Copy)> _besideSource = [];
		/// <summary>
		/// Source object number to the fresh copy made for a tagged object of the current page.
		/// </summary>
		public Dictionary<int, PdfReference> Fresh { get; } = [];
		StructureCopy(PdfImporter importer, PdfDictionary sourceRoot)
		{
			_importer = importer;
			_sourceRoot = sourceRoot;
			_sourceParents = PdfNameTree.ReadNumbers(sourceRoot.GetDictionary(ParentTree));
		}
		public static StructureCopy? For(PdfImporter importer)
		{
			var root = importer.Source.File.Catalog.GetDictionary(StructTreeRoot);
			// Without a structure root and a parent tree there is nothing to map, and structure
			// keys get dropped.
			if (root is null || root.GetDictionary(ParentTree) is null)
				return null;
			return new StructureCopy(importer, root);
		}
		public void StartRound() => _roundPages = [];
		public void AddPage(int sourceNumber) => _roundPages?.Add(sourceNumber);
		public static bool IsStructureNode(PdfDictionary dictionary)
		{
			var type = dictionary.GetName(PdfName.Type);
			if (StructElem.Equals(type) || StructTreeRoot.Equals(type))
				return true;
			// An untyped dictionary counts as an element when it has a name in S and an indirect
			// P.
			return type is null && dictionary.Get(DocumentNames.S) is PdfName && dictionary[DocumentNames.P] is PdfReference;
		}
		public PdfReference? Find(PdfDictionary element) => _elements.GetValueOrDefault(element);
		public PdfObject? MapMarks(PdfObject value)
		{
			// The key is looked up in the source parent tree and must lead to an array of
			// elements.
			if (value.Resolve() is not PdfInteger key || !_sourceParents.TryGetValue(key.Value, out var parents)
				|| parents.Resolve() is not PdfArray elements)
				return null;
			var mapped = new PdfArray();
			foreach (var item in elements)
			{
				// An element that cannot be mapped leaves null in its slot, so marked-content IDs
				// keep their positions. For example, [E1, E2] with E2 unmappable gives [E1',
				// null].
				if (item.Resolve() is PdfDictionary element && MapElement(element) is { } copy)
					mapped.Add(copy);
				else
					mapped.Add(PdfNull.Instance);
			}
			var next = NextKey();
			// The mapped array is stored as an indirect object under a newly allocated key, and
			// that key replaces the source's key.
			_newParents.Add((next, _importer.Target.File.Objects.Add(mapped)));
			return PdfInteger.Of(next);
		}
		public PdfObject? MapParent(PdfObject value)
		{
			if (value.Resolve() is not PdfInteger key || !_sourceParents.TryGetValue(key.Value, out var parent)
				|| parent.Resolve() is not PdfDictionary element || MapElement(element) is not { } copy)
				return null;
			var next = NextKey();
			_newParents.Add((next, copy));
			return PdfInteger.Of(next);
		}
		public void Finish()
		{
			// Nothing is written when no element was mapped and no parent entry was made.
			if (_elements.Count == 0 && _newParents.Count == 0)
				return;
			var root = TargetRoot();
			var objects = _importer.Target.File.Objects;
			var (ids, renames) = AssignIds();
			foreach (var element in _order)
			{
				var reference = _elements[element];
				// An element merged into the target's Document keeps that existing element
				// unchanged.
				if (_targetDocument is not null && reference.Equals(_targetDocument))
					continue;
				var copy = new PdfDictionary();
				var page = PageOf(element);
				foreach (var (key, value) in element)
				{
					// P and K are rebuilt below, ID and A are rewritten for renames, and Pg is
					// kept only when its page was copied in this round.
					if (key.Equals(DocumentNames.P) || key.Equals(K))
						continue;
					if (key.Equals(Id))
					{
						if (ids.TryGetValue(element, out var id))
							copy[key] = id;
					}
					else if (key.Equals(A))
						copy[key] = CopyAttributes(value, renames);
					else if (key.Equals(Pg))
					{
						if (page is not null)
							copy[key] = page;
					}
					else
						copy[key] = _importer.CopyValue(value);
				}
				AddClassHeaders(element, copy, renames);
				// In the same file, the copy points at the new page even when the source element
				// relied on an ancestor's Pg.
				if (_importer._sameFile && page is not null)
					copy[Pg] = page;
				var parent = !_forcedTop.Contains(element) && element.GetDictionary(DocumentNames.P) is { } sourceParent
					&& _elements.TryGetValue(sourceParent, out var mappedParent) ? mappedParent : null;
				// In the same file, a copy whose parent is not duplicated stays beside its source
				// element under the original parent, or under the root.
				if (parent is null && _importer._sameFile && !_forcedTop.Contains(element)
					&& element[DocumentNames.P] is PdfReference original && original.Resolve() is PdfDictionary originalParent
					&& (IsRoot(originalParent) || originalParent.Get(DocumentNames.S) is PdfName))
				{
					copy[DocumentNames.P] = original;
					_besideSource.Add((originalParent, element, reference));
				}
				else if (parent is null)
				{
					// Otherwise the copy goes under the target's Document element, or else under
					// the structure root.
					var document = _targetDocument?.Resolve() as PdfDictionary ?? root;
					copy[DocumentNames.P] = _targetDocument ?? _importer.Target.File.Catalog[StructTreeRoot] ?? PdfNull.Instance;
					AddKid(document, reference);
				}
				else
				{
					copy[DocumentNames.P] = parent;
					// A mapped parent gets its kids from MapKids over the source K. Only the
					// target's Document, which is not rebuilt, needs the kid added.
					if (parent.Equals(_targetDocument) && _targetDocument!.Resolve() is PdfDictionary document)
						AddKid(document, reference);
				}
				if (element[K] is { } kids)
				{
					var mappedKids = MapKids(kids, page, element);
					if (mappedKids.Count > 0)
						copy[K] = mappedKids;
				}
				objects.Set(reference.Id.Number, copy);
			}
			ListBesideSources();
			WriteParentTree(root);
			WriteIds(ids);
			if (!_importer._sameFile)
				MergeMaps(root);
			var markInfo = _importer.Target.File.Catalog.GetDictionary(MarkInfo);
			if (markInfo is null)
				_importer.Target.File.Catalog[MarkInfo] = new PdfDictionary { [Marked] = PdfBoolean.True };
			else if (!markInfo.ContainsKey(Marked))
				markInfo[Marked] = PdfBoolean.True;
			// The buffers are cleared, so another Finish on this instance writes nothing again.
			_elements.Clear();
			_order.Clear();
			_newParents.Clear();
			_forcedTop.Clear();
			_besideSource.Clear();
			_local.Clear();
		}
		// Each copy is listed in its source parent's /K right after the last of its source elements.
		void ListBesideSources()
		{
			foreach (var group in _besideSource.GroupBy(entry => entry.Parent, ReferenceEqualityComparer.Instance))
			{
				var parent = (PdfDictionary)group.Key;
				PdfArray kids;
				// K is turned into an array first: an indirect array is used as it is, and a
				// single kid is wrapped together with the existing entry.
				var existing = parent[K];
				if (existing is PdfReference reference && reference.Resolve() is PdfArray referenced)
					kids = referenced;
				else if (existing is PdfArray array)
					kids = array;
				else
				{
					kids = existing is null ? new PdfArray() : new PdfArray { existing };
					parent[K] = kids;
				}
				var elements = group.Select(entry => entry.Element).ToHashSet(ReferenceEqualityComparer.Instance);
				var position = kids.Count;
				// For example, with kids [A, B, C] and copies of A and B, both copies are inserted
				// after B. Without a match they go at the end.
				for (var index = kids.Count - 1; index >= 0; index--)
				{
					if (kids[index].Resolve() is PdfDictionary kid && elements.Contains(kid))
					{
						position = index + 1;
						break;
					}
				}
				foreach (var entry in group)
					kids.Insert(position++, entry.Copy);
			}
		}
		/// <summary>
		/// Adds a kid whatever form K has: an indirect array, a direct array, a missing entry or a
		/// single kid.
		/// </summary>
		static void AddKid(PdfDictionary node, PdfReference kid)
		{
			var kids = node[K];
			if (kids is PdfReference reference && reference.Resolve() is PdfArray referenced)
				referenced.Add(kid);
			else if (kids is PdfArray array)
				array.Add(kid);
			else if (kids is null)
				node[K] = new PdfArray { kid };
			else
				node[K] = new PdfArray { kids, kid };
		}
		/// <summary>The copy of a source element, reserving copies for it and its unmapped ancestors.</summary>
		PdfReference? MapElement(PdfDictionary element)
		{
			if (_elements.TryGetValue(element, out var existing))
				return existing;
			// The root itself and dictionaries without a structure type are never mapped.
			if (IsRoot(element) || element.Get(DocumentNames.S) is not PdfName)
				return null;
			if (_importer._sameFile)
				return MapDuplicate(element);
			var chain = new List<PdfDictionary>();
			var current = element;
			var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
			// Climbs until it reaches an ancestor that is already mapped, the root, a missing
			// parent, a repeat, or MaxDepth.
			while (current is not null && !IsRoot(current) && !_elements.ContainsKey(current) && chain.Count < MaxDepth && visited.Add(current))
			{
				chain.Add(current);
				current = current.GetDictionary(DocumentNames.P);
			}
			var cycle = current is not null && visited.Contains(current);
			// The top of a cycle is placed directly under the document.
			if (cycle)
				_forcedTop.Add(chain[^1]);
			// Reserving from the top down puts ancestors before their descendants in _order.
			for (var index = chain.Count - 1; index >= 0; index--)
			{
				var node = chain[index];
				// A source /Document at the top joins the target's own /Document.
				if (index == chain.Count - 1 && (cycle || current is null || IsRoot(current))
					&& Document.Equals(node.GetName(DocumentNames.S)) && TargetDocument() is { } document)
				{
					_elements[node] = document;
					continue;
				}
				_elements[node] = _importer.Target.File.Objects.Add(PdfNull.Instance);
				_order.Add(node);
			}
			return _elements[element];
		}
		/// <summary>In the same file an element is duplicated together with those ancestors whose
		/// content lies entirely on the pages of this round.</summary>
		PdfReference? MapDuplicate(PdfDictionary element)
		{
			// A Document element is never duplicated.
			if (Document.Equals(element.GetName(DocumentNames.S)))
				return null;
			var chain = new List<PdfDictionary> { element };
			var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance) { element };
			var cycle = false;
			var current = element;
			if (IsLocal(element))
			{
				// Ancestors are included while each is local, is an element other than Document,
				// and has a grandparent below the root. A direct child of the root is never
				// duplicated. For example, E under P under G under the root gives the chain [E,
				// P].
				while (chain.Count < MaxDepth)
				{
					var parent = current.GetDictionary(DocumentNames.P);
					if (parent is null || IsRoot(parent) || _elements.ContainsKey(parent))
						break;
					if (!visited.Add(parent))
					{
						cycle = true;
						break;
					}
					var grandparent = parent.GetDictionary(DocumentNames.P);
					if (grandparent is null || IsRoot(grandparent) || parent.Get(DocumentNames.S) is not PdfName
						|| Document.Equals(parent.GetName(DocumentNames.S)) || !IsLocal(parent))
						break;
					chain.Add(parent);
					current = parent;
				}
			}
			if (cycle)
				_forcedTop.Add(chain[^1]);
			for (var index = chain.Count - 1; index >= 0; index--)
			{
				_elements[chain[index]] = _importer.Target.File.Objects.Add(PdfNull.Instance);
				_order.Add(chain[index]);
			}
			return _elements[element];
		}
		/// <summary>
		/// Cached, because each ancestor in a chain may be asked about again.
		/// </summary>
		bool IsLocal(PdfDictionary element)
		{
			if (_local.TryGetValue(element, out var known))
				return known;
			var result = WalkLocal(element);
			_local[element] = result;
			return result;
		}
		// True when all marked content below the element lies on pages of this round. The walk is
		// bounded, and an element it cannot finish counts as not local.
		bool WalkLocal(PdfDictionary top)
		{
			var budget = MaxLocalWalk;
			var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance) { top };
			var pending = new Stack<(PdfDictionary Element, int? Page)>();
			pending.Push((top, SourcePageOf(top)));
			while (pending.TryPop(out var next))
			{
				// Integers, MCR and OBJR kids must lie on a page of this round. Child elements are
				// walked with their own Pg, or else the inherited one.
				if (next.Element[K] is not { } kids)
					continue;
				foreach (var item in Items(kids))
				{
					// The budget is spent per kid across the whole walk, so a very large subtree
					// counts as not local.
					if (--budget < 0)
						return false;
					switch (item.Resolve())
					{
						case PdfInteger:
							if (!InRound(next.Page))
								return false;
							break;
						case PdfDictionary kid when Mcr.Equals(kid.GetName(PdfName.Type)) || Objr.Equals(kid.GetName(PdfName.Type)):
							if (!InRound(kid[Pg] is PdfReference kidPage ? kidPage.Id.Number : next.Page))
								return false;
							break;
						case PdfDictionary kid when kid.Get(DocumentNames.S) is PdfName && !IsRoot(kid):
							if (_local.TryGetValue(kid, out var known))
							{
								if (!known)
									return false;
							}
							else if (visited.Add(kid))
								pending.Push((kid, kid[Pg] is PdfReference elementPage ? elementPage.Id.Number : next.Page));
							break;
					}
				}
			}
			return true;
		}
		/// <summary>
		/// A missing page, or the absence of a round, counts as not in the round.
		/// </summary>
		bool InRound(int? page) => page is { } number && (_roundPages?.Contains(number) ?? false);
		bool IsRoot(PdfDictionary dictionary) =>
			dictionary == _sourceRoot || StructTreeRoot.Equals(dictionary.GetName(PdfName.Type));
		PdfReference? PageOf(PdfDictionary element) =>
			SourcePageOf(element) is { } number ? CopiedPage(number) : null;
		// The nearest /Pg on the element or its ancestors.
		int? SourcePageOf(PdfDictionary element)
		{
			var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
			var current = element;
			for (var depth = 0; current is not null && depth < MaxDepth && !IsRoot(current) && visited.Add(current); depth++)
			{
				if (current[Pg] is PdfReference page)
					return page.Id.Number;
				current = current.GetDictionary(DocumentNames.P);
			}
			return null;
		}
		PdfReference? CopiedPage(int sourceNumber) =>
			_roundPages is not null && !_roundPages.Contains(sourceNumber) ? null : _importer.CopiedPage(sourceNumber);
		PdfArray MapKids(PdfObject kids, PdfReference? page, PdfDictionary owner)
		{
			var result = new PdfArray();
			// Integer IDs are kept only when the owner's page was copied. Content and object
			// references are translated, and child elements are kept only when mapped. Anything
			// else is left out.
			foreach (var item in Items(kids))
			{
				switch (item.Resolve())
				{
					case PdfInteger mcid:
						if (page is not null)
							result.Add(mcid);
						else if (!_pagelessReported && !SourcePageOf(owner).HasValue)
						{
							_pagelessReported = true;
							_importer._report.Add(PdfImportChangeKind.StructureDropped, -1, "A structure element lists marked content without naming its page; those tags were not copied.");
						}
						break;
					case PdfDictionary contentReference when Mcr.Equals(contentReference.GetName(PdfName.Type)):
						if (MapMarkedContent(contentReference, page) is { } marked)
							result.Add(marked);
						break;
					case PdfDictionary objectReference when Objr.Equals(objectReference.GetName(PdfName.Type)):
						// An object reference survives only when its object was copied. Its Pg is
						// its own page copy, or else the inherited one.
						if (objectReference[Obj] is PdfReference target && _importer.CopiedObject(target.Id.Number) is { } copied)
						{
							var mapped = new PdfDictionary { [PdfName.Type] = Objr, [Obj] = copied };
							var kidPage = objectReference[Pg] is PdfReference sourcePage ? CopiedPage(sourcePage.Id.Number) : page;
							if (kidPage is not null)
								mapped[Pg] = kidPage;
							result.Add(mapped);
						}
						break;
					case PdfDictionary element:
						if (_elements.TryGetValue(element, out var child))
							result.Add(child);
						break;
				}
			}
			return result;
		}
		PdfDictionary? MapMarkedContent(PdfDictionary kid, PdfReference? page)
		{
			if (kid.Get(PdfName.Of("MCID")) is not PdfInteger mcid)
				return null;
			var target = kid[Pg] is PdfReference kidPage ? CopiedPage(kidPage.Id.Number) : page;
			if (target is null)
				return null;
			var mapped = new PdfDictionary { [PdfName.Type] = Mcr, [PdfName.Of("MCID")] = mcid };
			// Pg is written only when the source reference named its own page.
			if (kid.ContainsKey(Pg))
				mapped[Pg] = target;
			if (kid[Stm] is PdfReference stream)
			{
				// A reference to a content stream that was not copied drops the whole
				// marked-content reference.
				if (_importer.CopiedObject(stream.Id.Number) is not { } copied)
					return null;
				mapped[Stm] = copied;
			}
			return mapped;
		}
		long NextKey()
		{
			if (_nextKey < 0)
			{
				// The first key is the larger of ParentTreeNextKey and one past the largest
				// existing key. With NextKey 5 and a largest key of 9, it starts at 10.
				var root = TargetRoot();
				var largest = LargestKey(root.GetDictionary(ParentTree)!);
				_nextKey = Math.Max(root.GetInt(ParentTreeNextKey, 0), largest < 0 ? 0 : largest + 1);
			}
			return _nextKey++;
		}
		// The largest key of a flat parent tree is cached on the document against the array's stamp.
		long LargestKey(PdfDictionary tree)
		{
			var target = _importer.Target;
			// A tree with Kids is not flat, so its largest key is read without caching.
			var nums = tree.ContainsKey(PdfName.Kids) ? null : tree[DocumentNames.Nums] as PdfArray;
			if (nums is not null && target.ParentTreeMax is { } cached
				&& ReferenceEquals(cached.Item1, nums) && cached.Item2 == nums.Stamp)
				return cached.Item3;
			var numbers = PdfNameTree.ReadNumbers(tree);
			// An empty tree gives -1.
			var largest = numbers.Count == 0 ? -1 : numbers.Keys.Max();
			target.ParentTreeMax = nums is not null ? (nums, nums.Stamp, largest) : null;
			return largest;
		}
		PdfDictionary TargetRoot()
		{
			if (_targetRoot is not null)
				return _targetRoot;
			var catalog = _importer.Target.File.Catalog;
			// An existing root gains an empty flat parent tree when it has none.
			if (catalog.GetDictionary(StructTreeRoot) is { } existing)
			{
				if (existing.GetDictionary(ParentTree) is null)
					existing[ParentTree] = new PdfDictionary { [DocumentNames.Nums] = new PdfArray() };
				return _targetRoot = existing;
			}
			// A missing root is created as an indirect object with empty kids and an empty parent
			// tree.
			var root = new PdfDictionary
			{
				[PdfName.Type] = StructTreeRoot,
				[K] = new PdfArray(),
				[ParentTree] = new PdfDictionary { [DocumentNames.Nums] = new PdfArray() },
			};
			catalog[StructTreeRoot] = _importer.Target.File.Objects.Add(root);
			return _targetRoot = root;
		}
		// The target's single top-level /Document element, if it has one.
		PdfReference? TargetDocument()
		{
			if (_targetDocument is not null)
				return _targetDocument;
			var kids = TargetRoot()[K];
			// Kids must be a one-element array or a single reference to a dictionary, and that
			// element's S must be Document.
			var only = kids?.Resolve() is PdfArray { Count: 1 } array ? array[0]
				: kids is PdfReference reference && reference.Resolve() is PdfDictionary ? kids : null;
			if (only is not PdfReference candidate || candidate.Resolve() is not PdfDictionary document
				|| !Document.Equals(document.GetName(DocumentNames.S)))
				return null;
			return _targetDocument = candidate;
		}
		void WriteParentTree(PdfDictionary root)
		{
			if (_newParents.Count == 0)
				return;
			var tree = root.GetDictionary(ParentTree)!;
			var max = LargestKey(tree);
			// A flat tree whose keys all lie below the new ones is appended to in place.
			if (!tree.ContainsKey(PdfName.Kids) && tree[DocumentNames.Nums] is PdfArray nums
				&& _newParents.TrueForAll(entry => entry.Key > max))
			{
				// Keys are allocated in increasing order, so appending keeps the flat Nums array
				// sorted.
				foreach (var (key, value) in _newParents)
				{
					nums.Add(PdfInteger.Of(key));
					nums.Add(value);
				}
				_importer.Target.ParentTreeMax = (nums, nums.Stamp, Math.Max(max, _newParents.Max(entry => entry.Key)));
			}
			else
			{
				// Otherwise every entry is read, merged and written back.
				var numbers = PdfNameTree.ReadNumbers(tree);
				foreach (var (key, value) in _newParents)
					numbers[key] = value;
				PdfNameTree.WriteNumbers(tree, numbers);
			}
			// ParentTreeNextKey only ever grows.
			root[ParentTreeNextKey] = PdfInteger.Of(Math.Max(root.GetInt(ParentTreeNextKey, 0), _nextKey));
		}
		/// <summary>Gives every copied element with an ID one that is unused in the target, numbering
		/// it when the original is taken, and records the renames.</summary>
		(Dictionary<PdfDictionary, PdfString> Ids, Dictionary<PdfString, PdfString> Renames) AssignIds()
		{
			var ids = new Dictionary<PdfDictionary, PdfString>(ReferenceEqualityComparer.Instance);
			var renames = new Dictionary<PdfString, PdfString>();
			var existing = _importer.Target.StructureIds;
			var taken = new HashSet<PdfString>();
			// In the same file, the originals of all copied elements are taken, so no copy reuses
			// the ID of its source.
			if (_importer._sameFile)
			{
				foreach (var element in _order)
				{
					if (element.Get(Id) is PdfString original && !original.Bytes.IsEmpty)
						taken.Add(original);
				}
			}
			var suffixes = _importer._idSuffixes;
			var seen = new HashSet<PdfString>();
			foreach (var element in _order)
			{
				if (_targetDocument is not null && _elements[element].Equals(_targetDocument))
					continue;
				if (element.Get(Id) is not PdfString id || id.Bytes.IsEmpty)
					continue;
				var assigned = id;
				// For example, if T1 is taken and no suffix has been used yet, the copy becomes
				// T1-2, and the next round tries T1-3 first.
				if (existing.Contains(assigned) || taken.Contains(assigned))
				{
					// The running number per ID resumes where the last rename stopped.
					var n = suffixes.TryGetValue(id, out var last) ? last + 1 : 2;
					while (true)
					{
						assigned = Numbered(id, n);
						if (!existing.Contains(assigned) && !taken.Contains(assigned))
							break;
						n++;
					}
					suffixes[id] = n;
				}
				// Each assigned ID is taken, so two elements of one batch cannot get the same ID.
				taken.Add(assigned);
				ids[element] = assigned;
				// Only the first rename of an ID is recorded, and header references follow that
				// one.
				if (seen.Add(id) && !assigned.Equals(id))
					renames[id] = assigned;
			}
			return (ids, renames);
		}
		internal static Garrarix.Pdf.Objects.PdfString Numbered(Garrarix.Pdf.Objects.PdfString id, int n)
		{
			var suffix = string.Create(CultureInfo.InvariantCulture, $"-{n}");
			var bytes = id.Bytes;
			// A string starting with the UTF-16BE byte order mark gets each suffix character with
			// a zero high byte. Otherwise each character is one byte. For example, "A" and 3 give
			// "A-3".
			var utf16 = bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF;
			var result = new byte[bytes.Length + (utf16 ? suffix.Length * 2 : suffix.Length)];
			bytes.CopyTo(result);
			var position = bytes.Length;
			foreach (var character in suffix)
			{
				if (utf16)
					result[position++] = 0;
				result[position++] = (byte)character;
			}
			return new(result, id.IsHex);
		}
		void WriteIds(Dictionary<PdfDictionary, PdfString> ids)
		{
			if (ids.Count == 0)
				return;
			// The new IDs and their elements are handed to the target's structure ID collection
			// together.
			_importer.Target.StructureIds.Add(ids.Select(entry => (entry.Value, (PdfObject)_elements[entry.Key])).ToList());
		}
		// Table header references follow renamed IDs.
		PdfObject? CopyAttributes(PdfObject value, Dictionary<PdfString, PdfString> renames)
		{
			// Without renames, attributes are copied unchanged.
			if (renames.Count == 0)
				return _importer.CopyValue(value);
			switch (value.Resolve())
			{
				case PdfDictionary attribute:
					return RenamedHeaders(attribute, renames) is { } headers
						? WithHeaders(attribute, headers)
						: _importer.CopyValue(value);
				// An attribute array is rebuilt only when at least one of its dictionaries
				// references a renamed header.
				case PdfArray attributes when attributes.Any(candidate => candidate.Resolve() is PdfDictionary dictionary && RenamedHeaders(dictionary, renames) is not null):
					var result = new PdfArray();
					foreach (var item in attributes)
					{
						if (item.Resolve() is PdfDictionary entry && RenamedHeaders(entry, renames) is { } renamed)
							result.Add(WithHeaders(entry, renamed));
						else
							result.Add(_importer.CopyValue(item));
					}
					return result;
				default:
					return _importer.CopyValue(value);
			}
		}
		// Headers an element takes from its class are written on the copy when they reference
		// renamed IDs, since the class map itself is shared.
		void AddClassHeaders(PdfDictionary source, PdfDictionary copy, Dictionary<PdfString, PdfString> renames)
		{
			// Nothing is added when nothing was renamed, the element has no class or the source no
			// class map, or the element's own attributes already carry Headers.
			if (renames.Count == 0 || source[C] is not { } classes
				|| _sourceRoot.GetDictionary(ClassMap) is not { } classMap || HasHeaders(source[A]))
				return;
			foreach (var item in Items(classes))
			{
				if (item.Resolve() is not PdfName name || classMap[name] is not { } definition)
					continue;
				// The first class attribute that carries Headers decides the matter, and the
				// method returns after it whether or not anything was renamed.
				foreach (var entry in Items(definition))
				{
					if (entry.Resolve() is not PdfDictionary attribute || !attribute.ContainsKey(Headers))
						continue;
					if (RenamedHeaders(attribute, renames) is { } headers)
					{
						var added = WithHeaders(attribute, headers);
						// The rewritten attribute is appended to whatever A the copy already
						// holds.
						copy[A] = copy[A] switch
						{
							null => added,
							PdfArray { Count: 0 } => added,
							PdfArray existing => new PdfArray([.. existing, added]),
							var single => new PdfArray { single, added },
						};
					}
					return;
				}
			}
		}
		static bool HasHeaders(PdfObject? attributes) =>
			attributes is not null &&
			Items(attributes).Any(item => item.Resolve() is PdfDictionary attribute && attribute.ContainsKey(Headers));
		/// <summary>
		/// A single value is treated as a one-element array.
		/// </summary>
		static PdfArray Items(PdfObject value) =>
			value.Resolve() is PdfArray array ? array : [value];
		static PdfArray? RenamedHeaders(PdfDictionary attribute, Dictionary<PdfString, PdfString> renames)
		{
			// Non-string header entries are left out of the result. Null means nothing was
			// renamed, so the attribute can be copied as it is.
			if (attribute[Headers] is not { } headers)
				return null;
			var result = new PdfArray();
			var renamed = false;
			foreach (var item in Items(headers))
			{
				if (item.Resolve() is not PdfString id)
					continue;
				if (renames.TryGetValue(id, out var replacement))
				{
					result.Add(replacement);
					renamed = true;
				}
				else
					result.Add(id);
			}
			return renamed ? result : null;
		}
		PdfDictionary WithHeaders(PdfDictionary attribute, PdfArray headers)
		{
			var copy = (PdfDictionary)_importer.CopyValue(attribute)!;
			copy[Headers] = headers;
			return copy;
		}
		// Role and class maps only gain entries the target lacks, and namespaces are added once.
		void MergeMaps(PdfDictionary root)
		{
			foreach (var key in new[] { RoleMap, ClassMap })
			{
				if (_sourceRoot.GetDictionary(key) is not { } source)
					continue;
				var target = root.GetDictionary(key);
				// An indirect map is replaced by a direct one from PdfPage.ShallowCopy before
				// entries are added.
				if (target is null || root[key] is PdfReference)
				{
					target = target is null ? new PdfDictionary() : PdfPage.ShallowCopy(target);
					root[key] = target;
				}
				foreach (var (name, value) in source)
				{
					if (!target.ContainsKey(name))
						target[name] = _importer.CopyValue(value);
				}
			}
			if (_sourceRoot.GetArray(Namespaces) is { } namespaces)
			{
				var existing = root.GetArray(Namespaces);
				if (existing is null)
				{
					existing = new PdfArray();
					root[Namespaces] = existing;
				}
				foreach (var item in namespaces)
				{
					// Each namespace is copied first, and then compared against the copies already
					// present.
					var copy = _importer.CopyValue(item);
					if (!existing.Any(present => present.Equals(copy)))
						existing.Add(copy);
				}
			}
		}
	}
}
