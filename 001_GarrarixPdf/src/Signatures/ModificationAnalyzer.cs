/*
 * Decides what kind of change separates an earlier revision, given as a byte-length prefix of the
 * file data, from the final file. Analyze opens the prefix leniently through Prior, asks the
 * budget to admit the work, then runs a Comparison. The Comparison walks both cross-reference
 * tables to find objects written after the prefix and grades each one by its role in the earlier
 * revision. Grades combine by taking the highest enum value. ChangedFields and WorkflowAt compare
 * or read the signature fields of the same prefix. All three cache per revision length and share
 * the single prior file kept open by Prior, which Dispose releases.
 */
using System.Diagnostics.CodeAnalysis;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Classifies how a later file differs from one protected revision.
/// </summary>
internal sealed class ModificationAnalyzer(
	PdfFile final,
	ValidationBudget? budget = null,
	PdfOpenOptions? openOptions = null) :
	IDisposable
{
	private static readonly PdfName Pages = PdfName.Of("Pages");
	private static readonly PdfName Extensions = PdfName.Of("Extensions");
	private static readonly PdfName AS = PdfName.Of("AS");

	/// <summary>
	/// Keys whose change counts as filling in or signing a field rather than editing it; the field
	/// branch of Classify uses them.
	/// </summary>
	private static readonly PdfName[] FieldValueKeys = [
		SignatureNames.V, AS, SignatureNames.AP, SignatureNames.M];

	private readonly PdfFile _final = final;
	private readonly ValidationBudget _budget = budget ?? ValidationBudget.Unlimited;
	/// <summary>
	/// Earlier revisions are always parsed leniently, whatever mode the caller chose; the with
	/// expression keeps the caller's other options.
	/// </summary>
	private readonly PdfOpenOptions _priorOptions = (openOptions ?? PdfOpenOptions.Default) with {
		Mode = ParseMode.Lenient,
	};
	/// <summary>
	/// Analyze results by revision length. Callers always receive a copy of the Changed list, so
	/// the cached list cannot be altered through a returned one.
	/// </summary>
	private readonly Dictionary<long, (PdfModificationClass Class, List<int> Changed)> _cache = [];
	private readonly Dictionary<long, List<string>> _fieldCache = [];
	private readonly Dictionary<long, Dictionary<string, WorkflowSettings>> _workflowCache = [];
	/// <summary>
	/// Fingerprints of the final file's fields, built on the first ChangedFields call and reused
	/// for every revision.
	/// </summary>
	private Dictionary<string, FieldFingerprint>? _finalFields;
	/// <summary>
	/// Built lazily by Referrers: object number to the final-file objects that reference it
	/// directly.
	/// </summary>
	private Dictionary<int, List<int>>? _referrers;
	/// <summary>
	/// The one earlier revision currently open and its length, -1 meaning none; Prior replaces it
	/// when another length is requested.
	/// </summary>
	private PdfFile? _open;
	private long _openRevision = -1;

	/// <summary>
	/// Releases only the prior revision opened here; the final file passed in stays open.
	/// </summary>
	public void Dispose() {
		_open?.Dispose();
		_open = null;
		_openRevision = -1;
	}

	/// <summary>
	/// Classifies the change shown by one reachable revision.
	/// </summary>
	public (PdfModificationClass Class, List<int> Changed)? Analyze(
		ReadOnlyMemory<byte> data,
		long revisionLength) {
		// A length reaching the end of the data is the final file itself, so nothing changed.
		if (revisionLength >= data.Length) {
			return (PdfModificationClass.None, []);
		}

		if (_cache.TryGetValue(revisionLength, out var cached)) {
			return (cached.Class, [.. cached.Changed]);
		}

		if (!_budget.AdmitRevision(revisionLength)) {
			return null;
		}

		// A prefix that cannot be opened grades Other with no object numbers. Otherwise the budget
		// must admit the prior's object count plus the count of objects written later before any
		// comparison runs; a refusal yields null.
		var result = Prior(data, revisionLength) is not { } prior
			? ((PdfModificationClass Class, List<int> Changed)?)(PdfModificationClass.Other, [])
			: _budget.AdmitObjects(
				prior.CrossReference.ObjectNumbers.LongCount() +
				Comparison.CountLater(_final, prior, revisionLength))
				? new Comparison(_final, prior, revisionLength, Referrers).Run()
				: null;

		// Budget refusals return null without being cached, so a later call for the same length
		// asks the budget again.
		if (result is not { } value) {
			return null;
		}

		_cache[revisionLength] = value;
		return (value.Class, [.. value.Changed]);
	}

	/// <summary>
	/// Names of signature fields that differ from the reachable revision.
	/// </summary>
	public List<string> ChangedFields(ReadOnlyMemory<byte> data, long revisionLength) {
		if (revisionLength >= data.Length) {
			return [];
		}

		if (_fieldCache.TryGetValue(revisionLength, out var cached)) {
			return [.. cached];
		}

		_finalFields ??= WorkflowCos.Fingerprints(_final);
		var changed = new List<string>();

		try {
			if (Prior(data, revisionLength) is { } prior) {
				foreach (var (name, old) in WorkflowCos.Fingerprints(prior)) {
					// A name counts as changed when the final file lacks it, or when its hash
					// differs and it was not an empty signature field before. Example: Sig2 empty
					// before and signed now gives a new hash but is not reported; Text1 with a
					// different hash is reported.
					if (!_finalFields.TryGetValue(name, out var current) ||
						old.Hash != current.Hash &&
						!old.IsEmptySignatureField) {
						changed.Add(name);
					}
				}
			}
		}

		catch (Exception exception) when (exception is
			PdfParseException or InvalidDataException or FormatException) {
		}

		// After a parse failure the names found so far are cached as the result.
		_fieldCache[revisionLength] = changed;
		return [.. changed];
	}

	/// <summary>
	/// Signature field settings as of this revision, the first field of a name winning.
	/// </summary>
	public Dictionary<string, WorkflowSettings> WorkflowAt(
		ReadOnlyMemory<byte> data,
		long revisionLength) =>
		_workflowCache.TryGetValue(revisionLength, out var cached)
			? cached
			: _workflowCache[revisionLength] = CalculateWorkflowAt(data, revisionLength);

	/// <summary>
	/// Reads the final file when the length covers all the data, otherwise the opened prefix. A
	/// prefix that fails to open or parse yields an empty or partial map, which WorkflowAt caches
	/// like any other.
	/// </summary>
	private Dictionary<string, WorkflowSettings> CalculateWorkflowAt(
		ReadOnlyMemory<byte> data,
		long revisionLength) {
		var result = new Dictionary<string, WorkflowSettings>(StringComparer.Ordinal);
		void Collect(PdfFile document) {
			foreach (var field in WorkflowCos.Fields(document)) {
				if (!field.IsSignature) {
					continue;
				}

				var (request, docMdp) = WorkflowCos.RequestedLock(field.Dictionary);
				// TryAdd keeps the first field met for a full name, so later duplicates are
				// ignored.
				result.TryAdd(
					field.FullName,
					new WorkflowSettings(WorkflowCos.After(field.Dictionary), request, docMdp));
			}
		}

		try {
			if (revisionLength >= data.Length) {
				Collect(_final);
			} else if (Prior(data, revisionLength) is { } prior) {
				Collect(prior);
			}
		}

		catch (Exception exception) when (exception is
			PdfParseException or InvalidDataException or FormatException) {
		}

		return result;
	}

	/// <summary>
	/// Keeps one earlier revision open at a time. Asking for another length disposes the previous
	/// PdfFile, so a file returned earlier must not be used after that. The length is recorded
	/// before opening, so a prefix that failed to parse stays null on repeated calls without being
	/// parsed again.
	/// </summary>
	private PdfFile? Prior(ReadOnlyMemory<byte> data, long revisionLength) {
		if (_openRevision == revisionLength) {
			return _open;
		}

		_open?.Dispose();
		_open = null;
		_openRevision = revisionLength;

		try {
			// Every caller first checks that revisionLength is below data.Length, so the cast to
			// int cannot overflow.
			_open = PdfFile.Open(data[..(int)revisionLength], _priorOptions);
		}

		catch (Exception exception) when (exception is PdfParseException or InvalidDataException or FormatException) {
		}

		return _open;
	}

	/// <summary>
	/// Maps each object number to the final-file objects whose bodies name it directly, skipping
	/// numbers without an object. It is built once, on first use by FillsDanglingReference.
	/// Example: if objects 12 and 30 both contain 40 0 R, the entry for 40 holds 12 and 30.
	/// </summary>
	private Dictionary<int, List<int>> Referrers() {
		if (_referrers is not null) {
			return _referrers;
		}

		var result = new Dictionary<int, List<int>>();
		var targets = new HashSet<int>();
		foreach (var number in _final.CrossReference.ObjectNumbers) {
			if (!_final.Objects.Contains(number)) {
				continue;
			}

			// The set is cleared per object, so an object naming a target several times is listed
			// once for it.
			targets.Clear();
			DirectReferences(Safe(() => _final.Objects[number]), targets, 0);
			foreach (var target in targets) {
				if (!result.TryGetValue(target, out var owners)) {
					result[target] = owners = [];
				}

				owners.Add(number);
			}
		}

		return _referrers = result;
	}

	/// <summary>
	/// Compares one opened prior revision with the final file. The constructor fields record where
	/// the prior revision kept its catalog, AcroForm and /Fields array. Run fills the role sets
	/// from the prior revision before grading, because Classify reads them.
	/// </summary>
	private sealed class Comparison(
		PdfFile final,
		PdfFile prior,
		long revisionLength,
		Func<Dictionary<int, List<int>>> referrers)
	{
		private readonly PdfFile _final = final;
		private readonly PdfFile _prior = prior;
		private readonly long _revisionLength = revisionLength;
		private readonly Func<Dictionary<int, List<int>>> _referrers = referrers;
		/// <summary>
		/// -1 when /Root is not an indirect reference; the same holds for the next two fields.
		/// </summary>
		private readonly int _catalog = prior.Trailer[PdfName.Root] is PdfReference root ? root.Id.Number : -1;
		private readonly int _acroForm = prior.Catalog[SignatureNames.AcroForm] is PdfReference form
			? form.Id.Number
			: -1;
		/// <summary>
		/// Only an indirect /Fields array gets a number of its own; a direct one changes together
		/// with the AcroForm dictionary.
		/// </summary>
		private readonly int _fieldsArray = Resolved(prior.Catalog[SignatureNames.AcroForm])
			is PdfDictionary formValue &&
			formValue[SignatureNames.Fields] is PdfReference fields
			? fields.Id.Number
			: -1;
		/// <summary>
		/// Role sets, all taken from the prior revision: objects reachable from /DSS and from the
		/// page tree, page leaves, indirect /Annots arrays, annotations, field nodes, and
		/// appearance streams of widgets and of other annotations.
		/// </summary>
		private readonly HashSet<int> _dss = [];
		private readonly HashSet<int> _content = [];
		private readonly HashSet<int> _pages = [];
		private readonly HashSet<int> _annotArrays = [];
		private readonly HashSet<int> _annotations = [];
		private readonly HashSet<int> _fields = [];
		private readonly HashSet<int> _annotationStreams = [];
		private readonly HashSet<int> _widgetStreams = [];

		/// <summary>
		/// Counts the objects of either table that LaterThan reports, so the budget can be asked
		/// before any object is read.
		/// </summary>
		public static long CountLater(PdfFile final, PdfFile prior, long revisionLength) {
			var union = new HashSet<int>(final.CrossReference.ObjectNumbers);
			union.UnionWith(prior.CrossReference.ObjectNumbers);
			long count = 0;
			foreach (var number in union) {
				if (LaterThan(final, prior, number, revisionLength)) {
					count++;
				}
			}
			return count;
		}

		public (PdfModificationClass Class, List<int> Changed) Run() {
			var changes = TrailerClass();
			var ids = new List<int>();
			// Sorted so the Changed list comes out in ascending object number.
			var candidates = new SortedSet<int>(_final.CrossReference.ObjectNumbers);
			candidates.UnionWith(_prior.CrossReference.ObjectNumbers);
			var added = new HashSet<int>();
			var unchanged = new HashSet<int>();

			CollectReferences(_prior.Catalog[SignatureNames.Dss], _dss, 0);
			CollectContent(_prior.Catalog[Pages]);
			// Only indirect field nodes under the prior /Fields are recorded, together with their
			// kids.
			foreach (var item in Resolved(_prior.Catalog[SignatureNames.AcroForm]) is PdfDictionary priorForm
				? Resolved(priorForm[SignatureNames.Fields]) as PdfArray ?? []
				: []) {
				CollectFields(item, 0);
			}

			foreach (var (page, reference) in PagesOf(_prior)) {
				if (reference is not null) {
					_pages.Add(reference.Id.Number);
				}

				var annotations = page[SignatureNames.Annots];
				if (annotations is PdfReference annotReference) {
					_annotArrays.Add(annotReference.Id.Number);
				}

				foreach (var annotation in Resolved(annotations) is PdfArray array ? array : []) {
					if (annotation is not PdfReference annotationReference ||
						Safe(annotation.Resolve) is not PdfDictionary dictionary) {
						continue;
					}

					_annotations.Add(annotationReference.Id.Number);
					// Widget appearance streams and those of other annotations go to separate
					// sets, because Classify grades their edits differently.
					var streams = IsWidget(dictionary) ? _widgetStreams : _annotationStreams;
					foreach (var (_, state) in dictionary.GetDictionary(SignatureNames.AP) ?? new PdfDictionary()) {
						CollectStreams(state, streams);
					}
				}
			}

			foreach (var number in candidates) {
				var inPrior = _prior.Objects.Contains(number);
				var inFinal = _final.Objects.Contains(number);
				if (!inPrior && !inFinal) {
					// Released objects and the sentinel are not content
					continue;
				}

				// Objects the prior revision has and that were not rewritten are remembered as
				// unchanged for the dangling-reference check.
				if (!LaterThan(_final, _prior, number, _revisionLength)) {
					// Untouched since the revision
					if (inPrior) {
						unchanged.Add(number);
					}
					continue;
				}

				var before = inPrior
					? Safe(() => _prior.Objects[number])
					: null;
				var after = inFinal ? Safe(() => _final.Objects[number]) : null;

				if (!inPrior && IsFileStructure(after)) {
					// A new cross-reference or object stream only carries the update
					continue;
				}

				if (inPrior && after is not null && SameBytes(before, after)) {
					// Written again with the same bytes
					unchanged.Add(number);
					continue;
				}

				// Every object that really changed is listed, including new ones.
				ids.Add(number);
				// New objects get no grade of their own; a new annotation or field is graded
				// through the changed array or page that lists it.
				if (!inPrior) {
					added.Add(number);
					continue;
				}

				// An object the final file no longer has grades Other.
				changes = Max(changes, after is null ? PdfModificationClass.Other : Classify(number, before, after));
			}

			// Runs only when new objects exist and the grade is still below Other, so the referrer
			// map is often never built. Example: unchanged object 12 holds 40 0 R, and 40 first
			// appears after the prefix, so the grade becomes Other.
			if (added.Count > 0 &&
				changes < PdfModificationClass.Other &&
				FillsDanglingReference(added, unchanged)) {
				// An object the revision already referenced but lacked is filled in now,
				// which changes what the unchanged referrer means.
				changes = PdfModificationClass.Other;
			}

			return (changes, ids);
		}

		/// <summary>
		/// Walks everything reachable from the prior page tree with an explicit stack, adding each
		/// indirect number once; the set also stops cycles. Stream dictionaries are followed,
		/// stream data is not. /Annots keys are skipped in every dictionary, so annotations reached
		/// only through them stay out of this set.
		/// </summary>
		private void CollectContent(PdfObject? root) {
			var pending = new Stack<PdfObject>();
			if (root is not null) {
				pending.Push(root);
			}

			while (pending.Count > 0) {
				var item = pending.Pop();
				if (item is PdfReference reference) {
					if (!_content.Add(reference.Id.Number)) {
						continue;
					}

					item = Safe(reference.Resolve);
				}

				switch (item) {
					case PdfStream stream:
						pending.Push(stream.Dictionary);
						break;

					case PdfDictionary dictionary:
						foreach (var (key, value) in dictionary) {
							// A page's own /Annots is handled with the page objects.
							if (!key.Equals(SignatureNames.Annots)) {
								pending.Push(value);
							}
						}
						break;

					case PdfArray array:
						foreach (var value in array) {
							pending.Push(value);
						}
						break;
				}
			}
		}

		/// <summary>
		/// Records indirect field nodes down through /Kids, up to depth 32. A direct node ends its
		/// branch, and a number already recorded stops cycles.
		/// </summary>
		private void CollectFields(PdfObject item, int depth) {
			if (depth > 32 || item is not PdfReference reference || !_fields.Add(reference.Id.Number)) {
				return;
			}

			foreach (var kid in (Safe(item.Resolve) as PdfDictionary)?.GetArray(SignatureNames.Kids) ?? []) {
				CollectFields(kid, depth + 1);
			}
		}

		/// <summary>
		/// Any difference in the serialized /Root, /Info or /Encrypt trailer entries grades the
		/// whole update Other.
		/// </summary>
		private PdfModificationClass TrailerClass() {
			foreach (var key in new[] { PdfName.Root, PdfName.Info, PdfName.Encrypt }) {
				if (!SameBytes(_prior.Trailer[key], _final.Trailer[key])) {
					return PdfModificationClass.Other;
				}
			}

			return PdfModificationClass.None;
		}

		/// <summary>
		/// True when some new object is named by an object that stayed unchanged. Referrers come
		/// from the final file, which has the same content as the prior for an unchanged object.
		/// </summary>
		private bool FillsDanglingReference(
			HashSet<int> added,
			HashSet<int> unchanged) {
			var referrers = _referrers();
			foreach (var id in added) {
				if (referrers.TryGetValue(id, out var owners) &&
					owners.Exists(unchanged.Contains)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// An object counts as written after the prefix in these cases: the final table lacks it;
		/// its in-use offset, or its object stream's offset, is at or past revisionLength; its
		/// entry is of another type; or its entry differs from the prior's. Example: with
		/// revisionLength 5000, offset 6200 is later, while offset 1200 with an identical prior
		/// entry is not.
		/// </summary>
		private static bool LaterThan(
			PdfFile final,
			PdfFile prior,
			int number,
			long revisionLength) {
			if (!final.CrossReference.TryGetEntry(number, out var entry)) {
				return true;
			}

			var movedLater = entry.Type switch {
				PdfXrefEntryType.InUse => entry.Offset >= revisionLength,
				PdfXrefEntryType.Compressed => !final.CrossReference
					.TryGetEntry(entry.ObjectStreamNumber, out var container) ||
					container.Offset >= revisionLength,
				_ => true,
			};

			return movedLater || !SameEntry(final, prior, number, entry);
		}

		/// <summary>
		/// Entries must match in both tables. For a compressed object, the entries of its
		/// containing object stream must match too.
		/// </summary>
		private static bool SameEntry(PdfFile final, PdfFile prior, int number, PdfXrefEntry entry) {
			if (!prior.CrossReference.TryGetEntry(number, out var old) || old != entry) {
				return false;
			}

			return entry.Type != PdfXrefEntryType.Compressed ||
				final.CrossReference.TryGetEntry(entry.ObjectStreamNumber, out var container) &&
				prior.CrossReference.TryGetEntry(entry.ObjectStreamNumber, out var oldContainer) &&
				container == oldContainer;
		}

		/// <summary>
		/// Grades one changed object present in both revisions by the first role it had in the
		/// prior revision, in this order: catalog, page, page-tree content, AcroForm, /Fields
		/// array, /Annots array, DSS, field, annotation, widget stream, other appearance stream.
		/// Anything without a role is Other. Example: an object reachable from a page and from /DSS
		/// grades Other as content.
		/// </summary>
		private PdfModificationClass Classify(
			int number,
			PdfObject? before,
			PdfObject after) {
			if (number == _catalog) {
				// A signature may put /DSS and a public-key-security /Extensions level into
				// the catalog. Another value there can decide how the document opens.
				return before is PdfDictionary oldCatalog && after is PdfDictionary newCatalog
					? CompareKeys(oldCatalog, newCatalog, key =>
						key.Equals(SignatureNames.Dss) || key.Equals(Extensions)
							? PdfModificationClass.ValidationData
							: key.Equals(SignatureNames.AcroForm)
								? PdfModificationClass.FormFillingAndSigning
								: PdfModificationClass.Other)
					: PdfModificationClass.Other;
			}

			// In a page only /Annots may change: new entries are graded by NewAnnotationClass and
			// removals as Annotations; any other key makes it Other.
			if (_pages.Contains(number)) {
				return before is PdfDictionary oldPage && after is PdfDictionary newPage
					? CompareKeys(oldPage, newPage, key =>
						key.Equals(SignatureNames.Annots)
							? NewEntries(
								Resolved(oldPage[SignatureNames.Annots]) as PdfArray,
								Resolved(newPage[SignatureNames.Annots]) as PdfArray,
								NewAnnotationClass,
								PdfModificationClass.Annotations)
							: PdfModificationClass.Other)
					: PdfModificationClass.Other;
			}

			// Everything else reachable from the page tree, such as contents and resources, grades
			// Other.
			if (_content.Contains(number)) {
				return PdfModificationClass.Other;
			}

			// /SigFlags changes grade None. /Fields is graded by its new entries, with a removal
			// as Other. Any other changed key counts as form filling.
			if (number == _acroForm) {
				return before is PdfDictionary oldForm && after is PdfDictionary newForm
					? CompareKeys(oldForm, newForm, key =>
						key.Equals(SignatureNames.Fields)
							? NewEntries(
								Resolved(oldForm[SignatureNames.Fields]) as PdfArray,
								Resolved(newForm[SignatureNames.Fields]) as PdfArray,
								NewFieldClass,
								PdfModificationClass.Other)
							: key.Equals(SignatureNames.SigFlags)
								? PdfModificationClass.None
								: PdfModificationClass.FormFillingAndSigning)
					: PdfModificationClass.Other;
			}

			// Reached only when /Fields is indirect; its own before and after arrays are compared.
			if (number == _fieldsArray) {
				return after is not PdfArray afterArray
					? PdfModificationClass.Other
					: NewEntries(
						before as PdfArray,
						afterArray,
						NewFieldClass,
						PdfModificationClass.Other);
			}

			if (_annotArrays.Contains(number)) {
				return after is not PdfArray afterArray
					? PdfModificationClass.Other
					: NewEntries(
						before as PdfArray,
						afterArray,
						NewAnnotationClass,
						PdfModificationClass.Annotations);
			}

			if (_dss.Contains(number)) {
				return PdfModificationClass.ValidationData;
			}

			// A field must stay a dictionary; each changed key is graded and the highest grade
			// kept.
			if (_fields.Contains(number)) {
				if (before is not PdfDictionary oldField || after is not PdfDictionary newField) {
					return PdfModificationClass.Other;
				}

				var signatureField = IsSignatureField(oldField);
				var timestamp = IsDocumentTimestampField(newField);
				var isAnnotation = _annotations.Contains(number);
				return CompareKeys(oldField, newField, key =>
				{
					if (key.Equals(SignatureNames.V) && signatureField && oldField[SignatureNames.V] is not null) {
						// Signing an already signed field, including a timestamp, stays the
						// kind of change a permission level does not allow.
						return PdfModificationClass.Other;
					}

					// An /Ff change that only sets read-only counts as form filling. /V, /AS, /AP
					// or /M count as validation data when the field's value is now a document
					// timestamp, otherwise as form filling. Any other key grades Annotations for a
					// field merged with its widget, else Other.
					return key.Equals(WorkflowCos.Ff) && WorkflowCos.OnlySetsReadOnly(oldField, newField)
						? PdfModificationClass.FormFillingAndSigning
						: FieldValueKeys.Contains(key)
							? timestamp ? PdfModificationClass.ValidationData : PdfModificationClass.FormFillingAndSigning
							: isAnnotation ? PdfModificationClass.Annotations : PdfModificationClass.Other;
				});
			}

			if (_annotations.Contains(number)) {
				return before is PdfDictionary && after is PdfDictionary
					? PdfModificationClass.Annotations
					: PdfModificationClass.Other;
			}

			// A replaced widget appearance stream counts as form filling and another annotation's
			// as Annotations; a stream that stops being one is Other.
			if (_widgetStreams.Contains(number) && before is PdfStream && after is PdfStream) {
				return PdfModificationClass.FormFillingAndSigning;
			}

			return _annotationStreams.Contains(number) && before is PdfStream && after is PdfStream
				? PdfModificationClass.Annotations
				: PdfModificationClass.Other;
		}
	}

	/// <summary>
	/// Collects the numbers of the objects reachable from one value.
	/// </summary>
	internal static void CollectReferences(PdfObject? value, HashSet<int> target, int depth) {
		// Stops below depth 16. A number already in target is not followed again, which also stops
		// cycles. References are resolved and followed under every key.
		if (value is null || depth > 16) {
			return;
		}

		if (value is PdfReference reference) {
			if (!target.Add(reference.Id.Number)) {
				return;
			}

			value = Safe(reference.Resolve);
		}

		if (value is PdfDictionary dictionary) {
			foreach (var (_, state) in dictionary) {
				CollectReferences(state, target, depth + 1);
			}
			return;
		}

		if (value is PdfArray array) {
			foreach (var state in array) {
				CollectReferences(state, target, depth + 1);
			}
		}
	}

	/// <summary>
	/// Turns read and parse failures into null so one damaged object does not stop the comparison;
	/// callers treat null as absent or unusable.
	/// </summary>
	private static PdfObject? Safe(Func<PdfObject?> read) {
		try {
			return read();
		}

		catch (Exception exception) when (
			exception is PdfParseException or InvalidDataException or KeyNotFoundException or FormatException) {
			return null;
		}
	}

	// Numbers referenced directly by one object, without resolving them.
	private static void DirectReferences(PdfObject? value, HashSet<int> target, int depth) {
		switch (value) {
			case PdfReference reference:
				target.Add(reference.Id.Number);
				break;

			// A stream's dictionary is read at the same depth; its data is not scanned.
			case PdfStream stream:
				DirectReferences(stream.Dictionary, target, depth);
				break;

			// Dictionaries and arrays nested 64 deep or more are not entered.
			case PdfDictionary dictionary when depth < 64:
				foreach (var (_, state) in dictionary) {
					DirectReferences(state, target, depth + 1);
				}
				break;

			case PdfArray array when depth < 64:
				foreach (var state in array) {
					DirectReferences(state, target, depth + 1);
				}
				break;
		}
	}

	/// <summary>
	/// True for cross-reference and object streams, which an update writes to hold its table and
	/// compressed objects.
	/// </summary>
	private static bool IsFileStructure(PdfObject? value) {
		return value is PdfStream stream &&
			stream.Dictionary.GetName(PdfName.Type) is { } type &&
			(type.Equals(PdfName.XRef) || type.Equals(PdfName.ObjStm));
	}

	/// <summary>
	/// Compares re-serialized objects rather than file bytes. Two nulls are equal, one null is not,
	/// and a value that cannot be serialized counts as different.
	/// </summary>
	private static bool SameBytes(PdfObject? a, PdfObject? b) {
		if (a is null || b is null) {
			return a is null && b is null;
		}

		try {
			return PdfObjectWriter.ToBytes(a).AsSpan().SequenceEqual(PdfObjectWriter.ToBytes(b));
		}

		catch (Exception exception) when (
			exception is InvalidOperationException or ArgumentException) {
			return false;
		}
	}

	/// <summary>
	/// Grades combine by the larger enum value, which is what lets Other dominate in Run's checks.
	/// </summary>
	private static PdfModificationClass Max(PdfModificationClass a, PdfModificationClass b) => a > b ? a : b;

	private static bool IsWidget(PdfDictionary dictionary) =>
		SignatureNames.Widget.Equals(dictionary.GetName(PdfName.Subtype));

	/// <summary>
	/// Walks up /Parent, at most 32 levels, to the first /V that resolves to a dictionary, and
	/// checks only that one. A field without one is not a timestamp field.
	/// </summary>
	private static bool IsDocumentTimestampField(PdfDictionary field) {
		PdfDictionary? current = field;
		for (var depth = 0; current is not null && depth < 32; depth++) {
			if (Resolved(current[SignatureNames.V]) is PdfDictionary signature) {
				return IsDocumentTimestamp(signature);
			}

			current = current.GetDictionary(SignatureNames.Parent);
		}

		return false;
	}

	/// <summary>
	/// Either a /DocTimeStamp type or an RFC 3161 subfilter marks a document timestamp.
	/// </summary>
	private static bool IsDocumentTimestamp(PdfDictionary dictionary) =>
		SignatureNames.DocTimeStamp.Equals(dictionary.GetName(PdfName.Type)) ||
		SignatureNames.Rfc3161.Equals(dictionary.GetName(SignatureNames.SubFilter));

	private static bool IsSignatureField(PdfDictionary field) {
		// The type is inheritable while the value is not.
		PdfDictionary? current = field;
		// The nearest /FT decides, up to 32 levels; none found means not a signature field.
		for (var depth = 0; current is not null && depth < 32; depth++) {
			var type = current.GetName(SignatureNames.FT);
			if (type is not null) {
				return SignatureNames.Sig.Equals(type);
			}

			current = current.GetDictionary(SignatureNames.Parent);
		}

		return false;
	}

	/// <summary>
	/// A new field that cannot be read is Other, a document timestamp field is validation data, and
	/// any other field is form filling.
	/// </summary>
	private static PdfModificationClass NewFieldClass(PdfObject item) =>
		Safe(item.Resolve) is not PdfDictionary dictionary
			? PdfModificationClass.Other
			: IsDocumentTimestampField(dictionary)
				? PdfModificationClass.ValidationData
				: PdfModificationClass.FormFillingAndSigning;

	/// <summary>
	/// A new widget is graded as a field, and any other new annotation as Annotations.
	/// </summary>
	private static PdfModificationClass NewAnnotationClass(PdfObject item) =>
		Safe(item.Resolve) is not PdfDictionary dictionary
			? PdfModificationClass.Other
			: !IsWidget(dictionary)
				? PdfModificationClass.Annotations
				: NewFieldClass(dictionary);

	private static PdfObject? Resolved(PdfObject? value) => value is not null ? Safe(value.Resolve) : null;

	/// <summary>
	/// Grades after's entries whose reference number was not in before, and its direct entries
	/// always; the highest grade wins. Any reference of before missing from after, or any direct
	/// entry in before, is a removal graded by removed. Example: before [5 0 R 7 0 R], after [5 0 R
	/// 9 0 R], with 9 a plain annotation and removed set to Annotations, gives Annotations.
	/// </summary>
	private static PdfModificationClass NewEntries(
		PdfArray? before,
		PdfArray? after,
		Func<PdfObject, PdfModificationClass> classify,
		PdfModificationClass removed) {
		var result = PdfModificationClass.None;
		var reused = new HashSet<int>((before ?? []).OfType<PdfReference>().Select(r => r.Id.Number));
		var now = new HashSet<int>((after ?? []).OfType<PdfReference>().Select(r => r.Id.Number));

		foreach (var item in after ?? []) {
			if (item is PdfReference reference && reused.Contains(reference.Id.Number)) {
				continue;
			}

			result = Max(result, classify(item));
		}

		if (reused.Any(n => !now.Contains(n)) ||
			(before ?? []).Any(i => i is not PdfReference)) {
			// An entry was removed.
			result = Max(result, removed);
		}

		return result;
	}

	/// <summary>
	/// Looks at every key of either dictionary, grades only those whose serialized values differ,
	/// and keeps the highest; equal dictionaries give None.
	/// </summary>
	private static PdfModificationClass CompareKeys(
		PdfDictionary before,
		PdfDictionary after,
		Func<PdfName, PdfModificationClass> classify) {
		var result = PdfModificationClass.None;
		foreach (var key in before.Keys.Union(after.Keys)) {
			if (!SameBytes(before[key], after[key])) {
				result = Max(result, classify(key));
			}
		}

		return result;
	}

	/// <summary>
	/// Depth-first over the page tree up to depth 64. Nodes with a /Kids array are descended, and
	/// others are yielded as leaves with their reference, or null when the node was direct.
	/// Dictionaries already seen, by instance, are skipped to stop cycles. Callers only collect the
	/// results into sets, so the reversed stack order does not matter.
	/// </summary>
	private static IEnumerable<(PdfDictionary Page, PdfReference? Reference)> PagesOf(PdfFile file) {
		var pending = new Stack<(PdfObject node, int depth)>();
		var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
		if (file.Catalog[Pages] is { } pages) {
			pending.Push((pages, 0));
		}

		while (pending.Count > 0) {
			var (node, depth) = pending.Pop();
			if (depth > 64 ||
				Safe(node.Resolve) is not PdfDictionary dictionary ||
				!seen.Add(dictionary)) {
				continue;
			}

			if (dictionary.GetArray(SignatureNames.Kids) is { } kids) {
				foreach (var kid in kids) {
					pending.Push((kid, depth + 1));
				}
			} else {
				yield return (dictionary, node as PdfReference);
			}
		}
	}

	/// <summary>
	/// An appearance entry is either a stream reference or a dictionary of states; only references
	/// at that first level are recorded.
	/// </summary>
	private static void CollectStreams(PdfObject state, HashSet<int> target) {
		if (state is PdfReference reference) {
			target.Add(reference.Id.Number);
			return;
		}

		if (state is PdfDictionary dictionary) {
			foreach (var (_, child) in dictionary) {
				if (child is PdfReference value) {
					target.Add(value.Id.Number);
				}
			}
		}
	}
}
