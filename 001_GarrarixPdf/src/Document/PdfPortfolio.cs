using System.Globalization;
using System.Text;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>The document's portfolio configuration: whether it is a portfolio, how it presents itself, its
/// columns, the initial file, sorting, and the folder tree.</summary>
/// <remarks>
/// <para>
/// A PDF is a single file that can contain hundreds of embedded files, which need not share a shape. A portfolio
/// gives them a set of typed columns the files are sorted and filtered by.
/// </para>
/// <para>
/// A portfolio is a property of <i>the document</i>, not of its embedded files: adding an attachment does not
/// make a document a portfolio, and a portfolio's files also exist with or without the <c>/Collection</c>. What
/// defines a portfolio is the <c>/Collection</c> entry in the catalogue.
/// </para>
/// </remarks>
public sealed class PdfPortfolio
{
	/// <summary>How large a portfolio's folder tree may be before reading stops. A folder tree beyond this is the
	/// one place a hostile file could hide an unbounded walk.</summary>
	internal const int MaxFolders = 10000;

	// ----- Opening. --------------------------------------------------------------------------------------

	/// <summary>Made by <see cref="PdfDocument.Portfolio"/>; not constructed directly.</summary>
	internal PdfPortfolio(PdfDocument document)
	{
		Document = document;
	}

	/// <summary>The document this portfolio is part of.</summary>
	public PdfDocument Document { get; }

	/// <summary>Whether the document is a portfolio at all: whether it has a <c>/Collection</c>. Independent of
	/// whether it has any attachments.</summary>
	public bool IsPortfolio => Collection is not null;

	// ----- The collection. -------------------------------------------------------------------------------

	/// <summary>How a portfolio presents itself. The default, <see cref="PdfPortfolioView.Details"/>, applies
	/// when the document has no <c>/Collection</c>.</summary>
	public PdfPortfolioView View
	{
		// A missing view, or any name but "T" or "H", reads as Details.
		get => Collection?.GetName(AttachmentNames.View)?.ToString() switch
		{
			"T" => PdfPortfolioView.Tile,
			"H" => PdfPortfolioView.Hidden,
			_ => PdfPortfolioView.Details,
		};
		set => Ensure()[AttachmentNames.View] = PdfName.Of(value switch
		{
			PdfPortfolioView.Tile => "T",
			PdfPortfolioView.Hidden => "H",
			_ => "D",
		});
	}

	/// <summary>The file shown first and prominently, <c>/D</c> — a cover, an index, a read-me. The files remain
	/// in the collection regardless.</summary>
	public string? InitialFile
	{
		get => Cos.Text(Collection?.Get(DocumentNames.D));
		set
		{
			if (value is null)
			{
				// Clearing the initial file never creates a `/Collection`.
				Collection?.Remove(DocumentNames.D);
				return;
			}

			Ensure()[DocumentNames.D] = new PdfString(value);
		}
	}

	// ----- The schema, the sort and the tree. ------------------------------------------------------------

	/// <summary>The columns the portfolio is laid out in, in display order.</summary>
	public IReadOnlyList<PdfPortfolioField> Fields
	{
		get
		{
			var fields = new List<PdfPortfolioField>();
			var schema = Collection?.GetDictionary(AttachmentNames.Schema);
			if (schema is null)
			{
				return fields;
			}

			foreach (var (key, value) in schema)
			{
				// The schema's `/Type` entry and any entry that is not a dictionary are not
				// columns.
				if (key.Equals(PdfName.Type) || value.Resolve() is not PdfDictionary @field)
				{
					continue;
				}

				var code = System.Text.Encoding.UTF8.GetString(key.Bytes);
				// A missing `/O` takes the column's position among those read so far. A column is
				// visible unless `/V` is false, and editable only when `/E` is true.
				fields.Add(new PdfPortfolioField(
					Key: code,
					Name: Cos.Text(@field.Get(AttachmentNames.N)) ?? key.ToString(),
					Type: ParseType(@field.GetName(PdfName.Subtype)),
					Order: @field.GetInt(AttachmentNames.O, fields.Count),
					Visible: @field.Get(AttachmentNames.V) is not PdfBoolean { Value: false },
					Editable: @field.Get(AttachmentNames.E) is PdfBoolean { Value: true }));
			}

			// `OrderBy` is stable, so columns with equal `/O` keep their schema order.
			return fields.OrderBy(f => f.Order).ToList();
		}
	}

	/// <summary>How the files are sorted, in priority order. A viewer is <i>asked</i> for this order: the viewer
	/// decides.</summary>
	public IReadOnlyList<PdfPortfolioSort> Sort
	{
		get
		{
			var keys = new List<PdfPortfolioSort>();
			var sort = Collection?.GetDictionary(AttachmentNames.Sort);
			if (sort is null)
			{
				return keys;
			}

			var fields = sort.Get(DocumentNames.S) switch
			{
				PdfName @field => new List<PdfName> { @field },
				PdfArray array => array.Select(o => o.Resolve()).OfType<PdfName>().ToList(),
				_ => new List<PdfName>(),
			};
			// `/A` is a boolean or an array of booleans, one per field. Where a flag is missing or not a boolean,
			// the field sorts ascending.
			var flag = sort.Get(DocumentNames.A);
			for (var i = 0; i < fields.Count; i++)
			{
				var ascending = flag switch
				{
					PdfBoolean b => b.Value,
					PdfArray array when i < array.Count && array.Get(i) is PdfBoolean item => item.Value,
					_ => true,
				};
				keys.Add(new PdfPortfolioSort(fields[i].ToString(), ascending));
			}

			return keys;
		}
	}

	// ----- The folders. ----------------------------------------------------------------------------------

	/// <summary>The top folder of the tree. A flat portfolio — every file in the root, no intermediates — is the
	/// top folder with nothing below it; a portfolio with no folder object at all has none.</summary>
	public PdfPortfolioFolder? RootFolder => ReadFolders().FirstOrDefault();

	/// <summary>The folder tree below the top folder, in document order; empty when every attachment is in the
	/// root.</summary>
	public IReadOnlyList<PdfPortfolioFolder> Folders => ReadFolders(new FolderIndex(this)).Skip(1).ToList();

	// ----- The surface. ----------------------------------------------------------------------------------

	/// <summary>Marks the document as a portfolio, with the given presentation — an empty portfolio until
	/// <see cref="AddField"/>, <see cref="SortBy(string, bool)"/> and the attachments are added.</summary>
	/// <remarks>
	/// <para>
	/// A viewer that does not understand portfolios lists the files where it always listed attachments — which
	/// they are. The <c>/Collection</c> only ever changes how the <i>same</i> files are arranged.
	/// </para>
	/// </remarks>
	public PdfPortfolio Enable(PdfPortfolioView view = PdfPortfolioView.Details)
	{
		View = view;
		return this;
	}

	/// <summary>Removes the portfolio's arrangement — the schema, the sort and the tree — while leaving the
	/// files. Returns whether there was one to remove.</summary>
	public bool Disable()
	{
		// The attachments are marked as changed, since their place in the tree goes along with the `/Collection`.
		Document.Attachments.Touch();
		return Document.File.Catalog.Remove(AttachmentNames.Collection);
	}

	/// <summary>Adds a column. The key names the column on every file's dictionary (`/<c>key</c>`).</summary>
	public PdfPortfolio AddField(string key, string name, PdfPortfolioFieldType type, bool visible = true,
		bool editable = false)
	{
		ArgumentException.ThrowIfNullOrEmpty(key);
		ArgumentNullException.ThrowIfNull(name);
		// "Type" is reserved because the schema's own `/Type` entry shares its keys, and `Fields`
		// skips it.
		if (key == "Type")
		{
			throw new ArgumentException("A portfolio field cannot be called Type.", nameof(key));
		}

		var root = Ensure();
		var schema = root.GetDictionary(AttachmentNames.Schema);
		if (schema is null)
		{
			schema = new PdfDictionary { { PdfName.Type, AttachmentNames.CollectionSchema } };
			root[AttachmentNames.Schema] = schema;
		}

		// Appended after the columns that are already there; redefining an existing column keeps its place.
		var name0 = PdfName.Of(Encoding.UTF8.GetBytes(key));
		// For example, a schema holding `/Type` and two columns gives a new column `/O` 2.
		var order = schema.ContainsKey(name0) ? schema.GetDictionary(name0).GetInt(AttachmentNames.O, 0) : schema.Count(e => !e.Key.Equals(PdfName.Type));
		schema[name0] = new PdfDictionary
		{
			{ PdfName.Type, AttachmentNames.CollectionField },
			{ PdfName.Subtype, PdfName.Of(TypeName(type)) },
			{ AttachmentNames.N, new PdfString(name) },
			{ AttachmentNames.O, PdfInteger.Of(order) },
			{ AttachmentNames.V, PdfBoolean.Of(visible) },
			{ AttachmentNames.E, PdfBoolean.Of(editable) },
		};
		return this;
	}

	/// <summary>Removes a column's definition from the schema. The per-file values are left where they are.</summary>
	public bool RemoveField(string key)
	{
		ArgumentNullException.ThrowIfNull(key);
		return Collection?.GetDictionary(AttachmentNames.Schema)?.Remove(PdfName.Of(Encoding.UTF8.GetBytes(key))) == true;
	}

	/// <summary>Sorts the portfolio by one column.</summary>
	public PdfPortfolio SortBy(string key, bool ascending = true) => SortBy([new PdfPortfolioSort(key, ascending)]);

	/// <summary>Sorts the portfolio by the given columns, in priority order; an empty list removes the sort.</summary>
	/// <remarks>
	/// <para>
	/// The keys are checked against <see cref="Fields"/>: a key names a column <i>of this portfolio</i>. A sort on
	/// a <i>hidden</i> column is legal, and is one of the portfolio's ways of holding the files in an order no
	/// visible column states.
	/// </para>
	/// </remarks>
	public PdfPortfolio SortBy(IEnumerable<PdfPortfolioSort> keys)
	{
		ArgumentNullException.ThrowIfNull(keys);
		var sort = keys.ToList();
		if (sort.Count > 0)
		{
			// Keys are checked before `Ensure`, so a rejected sort leaves a non-portfolio
			// untouched. An empty list still creates the `/Collection`.
			var columns = Fields.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
			foreach (var key in sort)
			{
				ArgumentNullException.ThrowIfNull(key, nameof(keys));
				if (!columns.Contains(key.Key))
				{
					throw new ArgumentException(
						$"The sort key '{key.Key}' names no column of the portfolio; add the column with AddField first.", nameof(keys));
				}
			}
		}

		var root = Ensure();
		if (sort.Count == 0)
		{
			root.Remove(AttachmentNames.Sort);
			return this;
		}

		// One key is written as a single name, several as an array.
		root[AttachmentNames.Sort] = new PdfDictionary
		{
			{ PdfName.Type, AttachmentNames.CollectionSort },
			{ DocumentNames.S, sort.Count == 1 ? PdfName.Of(sort[0].Key) : new PdfArray(sort.Select(k => (PdfObject)PdfName.Of(k.Key))) },
			{ DocumentNames.A, sort.Count == 1 ? PdfBoolean.Of(sort[0].Ascending) : new PdfArray(sort.Select(k => (PdfObject)PdfBoolean.Of(k.Ascending))) },
		};
		return this;
	}

	/// <summary>Adds a folder, creating the tree on first use, and returns it.</summary>
	/// <remarks>
	/// The new branch is given the next integer no other folder holds as its id.
	/// </remarks>
	public PdfPortfolioFolder AddFolder(string name, PdfPortfolioFolder? parent = null)
	{
		ArgumentException.ThrowIfNullOrEmpty(name);
		if (parent is not null && !ReferenceEquals(parent.Portfolio.Document, Document))
		{
			throw new ArgumentException("The folder belongs to another document.", nameof(parent));
		}

		var root = Ensure();
		var folders = ReadFolders();
		if (folders.Count == 0)
		{
			// The top folder is unnamed and has the id 0.
			var top = new PdfDictionary
			{
				{ PdfName.Type, AttachmentNames.Folder },
				{ AttachmentNames.ID, PdfInteger.Of(0) },
				{ DocumentNames.Name, new PdfString(string.Empty) },
			};
			root[AttachmentNames.Folders] = Document.File.Objects.Add(top);
			folders = ReadFolders();
		}

		// The parent is matched by object number in a fresh read, not by instance. `First` throws
		// when it is no longer in the tree, or lies beyond `MaxFolders`.
		var container = parent is null ? folders[0] : folders.First(f => f.Reference.Id.Number == parent.Reference.Id.Number);
		var id = new FolderIds(folders).Next();
		Document.Attachments.Touch();
		var folder = new PdfDictionary
		{
			{ PdfName.Type, AttachmentNames.Folder },
			{ AttachmentNames.ID, PdfInteger.Of(id) },
			{ DocumentNames.Name, new PdfString(name) },
			{ PdfName.Parent, container.Reference },
		};
		var reference = Document.File.Objects.Add(folder);
		// The child goes after the siblings already there: as the parent's `/Child` when it has none, as the
		// last sibling's `/Next` otherwise.
		if (container.Children.Count == 0)
		{
			container.Dictionary[AttachmentNames.Child] = reference;
		}
		else
		{
			container.Children[^1].Dictionary[AttachmentNames.Next] = reference;
		}

		// Re-read so the returned folder carries the new links. That is one full walk per call,
		// which `AddFolders` avoids for batches.
		return ReadFolders().First(f => f.Reference.Id.Number == reference.Id.Number);
	}

	/// <summary>Finds the folder at the given path, each component naming a folder below the one before it.</summary>
	public PdfPortfolioFolder? FindFolder(string path)
	{
		ArgumentNullException.ThrowIfNull(path);
		var folder = ReadFolders().FirstOrDefault();
		// Empty components are dropped, so "/a//b/" finds the same folder as "a/b". An empty path,
		// or "/", returns the top folder, or null with no tree. Names compare ordinally and
		// case-sensitively, and the first match wins.
		foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
		{
			folder = folder?.Children.FirstOrDefault(c => c.Name == name);
		}

		return folder;
	}

	/// <summary>The whole portfolio's folder count if <paramref name="paths"/> were added — every path and every
	/// ancestor of it, unique per container — without adding anything.</summary>
	internal int FolderCountAfter(IEnumerable<string[]> paths)
	{
		var folders = ReadFolders();
		var nodes = FolderNodes(folders);
		var count = folders.Count;
		var next = 0L;
		// When there is no tree yet, the root gets the placeholder number -1 and new branches
		// count down from -2. PDF object numbers are positive, so placeholders never meet a real
		// folder's key. For example, no tree and the paths a/b and a/c give 1 (the top folder) +
		// a, b, c = 4.
		var root = folders.Count == 0 ? next = -1 : folders[0].Reference.Id.Number;
		// The top folder that adding a path would create is counted too.
		if (folders.Count == 0)
		{
			count++;
		}

		foreach (var path in paths)
		{
			var parent = root;
			foreach (var name in path)
			{
				if (!nodes.TryGetValue((parent, name), out var child))
				{
					// Recording the placeholder lets a later path sharing this prefix reuse it
					// rather than count it again.
					child = --next;
					nodes[(parent, name)] = child;
					count++;
				}

				parent = child;
			}
		}

		return count;
	}

	/// <summary>Adds the folder path of every one of <paramref name="paths"/>, each one branch per component.
	/// Existing branches are reused and all new branches are numbered from one id chain, with the tree read once.</summary>
	internal void AddFolders(IEnumerable<string[]> paths)
	{
		// Empty paths add nothing. When none remain, no `/Collection` is created.
		var all = paths.Where(p => p.Length > 0).ToList();
		if (all.Count == 0)
		{
			return;
		}

		var root = Ensure();
		var folders = ReadFolders();
		if (folders.Count == 0)
		{
			var top = new PdfDictionary
			{
				{ PdfName.Type, AttachmentNames.Folder },
				{ AttachmentNames.ID, PdfInteger.Of(0) },
				{ DocumentNames.Name, new PdfString(string.Empty) },
			};
			root[AttachmentNames.Folders] = Document.File.Objects.Add(top);
			folders = ReadFolders();
		}

		Document.Attachments.Touch();
		var ids = new FolderIds(folders);
		var nodes = FolderNodes(folders);
		// Everything folders point at, so a new branch's `/Parent` is a reference and not the whole sibling
		// chain, and the tails whose `/Next` an appended branch has to move.
		var dictionaries = new Dictionary<long, PdfDictionary>();
		var references = new Dictionary<long, PdfReference>();
		var tails = new Dictionary<long, PdfDictionary>();
		foreach (var folder in folders)
		{
			dictionaries[folder.Reference.Id.Number] = folder.Dictionary;
			references[folder.Reference.Id.Number] = folder.Reference;
			if (folder.Children.Count > 0)
			{
				tails[folder.Reference.Id.Number] = folder.Children[^1].Dictionary;
			}
		}

		foreach (var path in all)
		{
			// Every path starts at the top folder, whatever its name.
			long parent = folders[0].Reference.Id.Number;
			foreach (var name in path)
			{
				if (!nodes.TryGetValue((parent, name), out var child))
				{
					var folder = new PdfDictionary
					{
						{ PdfName.Type, AttachmentNames.Folder },
						{ AttachmentNames.ID, PdfInteger.Of(ids.Next()) },
						{ DocumentNames.Name, new PdfString(name) },
						{ PdfName.Parent, references[parent] },
					};
					var reference = Document.File.Objects.Add(folder);
					// A parent with children gets the new branch as its last sibling's `/Next`.
					// Otherwise the branch becomes the parent's `/Child`.
					if (tails.TryGetValue(parent, out var tail))
					{
						tail[AttachmentNames.Next] = reference;
					}
					else
					{
						dictionaries[parent][AttachmentNames.Child] = reference;
					}

					child = reference.Id.Number;
					// The new branch becomes the tail, so the next sibling under this parent is
					// chained after it.
					tails[parent] = folder;
					dictionaries[child] = folder;
					references[child] = reference;
					nodes[(parent, name)] = child;
				}

				parent = child;
			}
		}
	}

	/// <summary>
	/// Keyed by the parent's object number and the child's name. `TryAdd` keeps the first folder of
	/// a duplicated name in breadth-first order, and later lookups resolve to that one.
	/// </summary>
	private static Dictionary<(long Parent, string Name), long> FolderNodes(List<PdfPortfolioFolder> folders)
	{
		var nodes = new Dictionary<(long, string), long>();
		foreach (var folder in folders)
		{
			if (folder.Parent is not null)
			{
				nodes.TryAdd((folder.Parent.Reference.Id.Number, folder.Name), folder.Reference.Id.Number);
			}
		}

		return nodes;
	}

	/// <summary>Adds <paramref name="source"/>'s columns and its folder tree, and returns where each of its
	/// folder ids went — ids being local to a document, so a file's folder has to follow it to a new one.</summary>
	/// <remarks>
	/// The folder the source keeps as its <i>root</i> is the destination's root folder however it is named —
	/// folding it under the destination's root would leave only empty branches in the root.
	/// </remarks>
	internal Dictionary<int, int> MergeFrom(PdfPortfolio source, PdfImporter importer)
	{
		var mapped = new Dictionary<int, int>();
		var importing = IsPortfolio;
		// `importing` must be read before `Ensure`, which would otherwise make every destination
		// look like a portfolio already.
		var root = Ensure();
		// The source must be a portfolio; with no `/Collection`, `from` is null and the next
		// access throws.
		var from = source.Collection!;
		if (!importing)
		{
			// When this document was not a portfolio yet, it takes over the source's presentation keys.
			foreach (var key in new[] { AttachmentNames.View, AttachmentNames.Colors, AttachmentNames.Split, AttachmentNames.Navigator })
			{
				if (from.Get(key) is { } value)
				{
					root[key] = importer.CopyValue(value);
				}
			}
		}

		if (from.GetDictionary(AttachmentNames.Schema) is { } fields)
		{
			var schema = root.GetDictionary(AttachmentNames.Schema);
			// The indexer returns the stored entry unresolved, so a schema held by reference is
			// detected here.
			if (schema is null || root[AttachmentNames.Schema] is PdfReference)
			{
				// A missing schema is created; one held by reference is copied so the shared object is left alone.
				schema = schema is null
					? new PdfDictionary { { PdfName.Type, AttachmentNames.CollectionSchema } }
					: PdfPage.ShallowCopy(schema);
				root[AttachmentNames.Schema] = schema;
			}

			// The new columns go after the ones already there; a column both documents have keeps this one's.
			var order = schema.Count(e => !e.Key.Equals(PdfName.Type));
			foreach (var (key, value) in fields)
			{
				if (key.Equals(PdfName.Type) || schema.ContainsKey(key) || value.Resolve() is not PdfDictionary column)
				{
					continue;
				}

				var copy = (PdfDictionary)importer.CopyValue(column);
				copy[AttachmentNames.O] = PdfInteger.Of(order++);
				schema[key] = copy;
			}
		}

		// The source's sort is taken only when this document has none.
		if (!root.ContainsKey(AttachmentNames.Sort) && from.Get(AttachmentNames.Sort) is { } sort)
		{
			root[AttachmentNames.Sort] = importer.CopyValue(sort);
		}

		var folders = source.ReadFolders();
		if (folders.Count == 0)
		{
			return mapped;
		}

		// A source branch already in the destination's tree is reused rather than doubled.
		var destination = ReadFolders();
		if (destination.Count == 0)
		{
			var top = new PdfDictionary
			{
				{ PdfName.Type, AttachmentNames.Folder },
				{ AttachmentNames.ID, PdfInteger.Of(0) },
				{ DocumentNames.Name, new PdfString(string.Empty) },
			};
			root[AttachmentNames.Folders] = Document.File.Objects.Add(top);
			destination = ReadFolders();
		}

		var ids = new FolderIds(destination);
		Document.Attachments.Touch();
		var nodes = new Dictionary<(int Parent, string Name), PdfPortfolioFolder>();
		// One pass over the destination instead of a `/Child` + `/Next` walk per source branch.
		var tails = new Dictionary<int, PdfPortfolioFolder>();
		foreach (var folder in destination)
		{
			if (folder.Parent is not null)
			{
				nodes.TryAdd((folder.Parent.Reference.Id.Number, folder.Name), folder);
			}

			if (folder.Children.Count > 0)
			{
				tails[folder.Reference.Id.Number] = folder.Children[^1];
			}
		}

		// The top folder is the root either way; `parent` always names an already-merged folder, since every
		// folder's ancestors come before it in the order `ReadFolders` returns.
		var parents = new Dictionary<PdfPortfolioFolder, PdfPortfolioFolder>(ReferenceEqualityComparer.Instance) { [folders[0]] = destination[0] };
		// The source root's id always maps to 0.
		mapped[folders[0].Id] = 0;
		foreach (var source0 in folders.Skip(1))
		{
			// The lookup is by instance. It works because each source folder's `Parent` is the
			// very object `ReadFolders` put earlier in the same list.
			var parent = parents[source0.Parent!];
			var key = (parent.Reference.Id.Number, source0.Name);
			if (!nodes.TryGetValue(key, out var folder))
			{
				// Everything but the ids and the place moves; `Next` most of all, which still holds the *source's*
				// later siblings and so has to be rewritten.
				var copy = new PdfDictionary();
				foreach (var (name, value) in source0.Dictionary)
				{
					// The source's `/ID` is dropped because ids are local to a document; a fresh
					// one is taken from this tree's ids.
					if (name.Equals(PdfName.Parent) || name.Equals(AttachmentNames.Child) || name.Equals(AttachmentNames.Next) || name.Equals(AttachmentNames.ID))
					{
						continue;
					}

					copy[name] = importer.CopyValue(value);
				}

				copy[AttachmentNames.ID] = PdfInteger.Of(ids.Next());
				copy[PdfName.Parent] = parent.Reference;
				var reference = Document.File.Objects.Add(copy);
				if (tails.TryGetValue(parent.Reference.Id.Number, out var tail))
				{
					tail.Dictionary[AttachmentNames.Next] = reference;
				}
				else
				{
					parent.Dictionary[AttachmentNames.Child] = reference;
				}

				folder = new PdfPortfolioFolder(this, copy, reference, parent);
				// Later new siblings under the same parent chain after this one.
				tails[parent.Reference.Id.Number] = folder;
				nodes[key] = folder;
			}

			parents[source0] = folder;
			mapped[source0.Id] = folder.Id;
		}

		return mapped;
	}

	/// <summary>Splits a key of the form <c>&lt;id&gt;key</c> into the folder id and the key; null when the key
	/// has no such prefix.</summary>
	internal static (int FolderId, string Name)? SplitKey(string key)
	{
		// The shortest key with a prefix is `<n>`. `<12>Report.pdf` gives (12, "Report.pdf") and
		// `<3>` gives (3, "").
		if (key.Length < 3 || key[0] != '<')
		{
			return null;
		}

		var close = key.IndexOf('>', StringComparison.Ordinal);
		// `close > 1` needs at least one digit. `NumberStyles.None` rejects signs and spaces, so
		// `<-1>x` and `< 1>x` give null. A number past `int.MaxValue` fails to parse and also
		// gives null.
		return close > 1 && int.TryParse(key.AsSpan(1, close - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var folder)
			? (folder, key[(close + 1)..])
			: null;
	}

	// ----- Internals. ------------------------------------------------------------------------------------

	/// <summary>Hands out folder ids: the first integer not already held, so neither the existing ids nor those
	/// of the branches just added are taken twice.</summary>
	private sealed class FolderIds
	{
		private readonly HashSet<int> _used = [];
		/// <summary>
		/// Ids start at 1, so `Next` never hands out 0, the id of a top folder created here.
		/// </summary>
		private int _next = 1;

		public FolderIds(IEnumerable<PdfPortfolioFolder> folders)
		{
			foreach (var folder in folders)
			{
				_used.Add(folder.Id);
			}

			// New ids continue after the highest one already held.
			var highest = _used.Count == 0 ? 0 : _used.Max();
			// For example, held ids {0, 3, 7} give 8 first. When `int.MaxValue` is held, the
			// search starts again at 1 and fills the lowest gap.
			if (highest is > 0 and < int.MaxValue)
			{
				_next = highest + 1;
			}
		}

		public int Next()
		{
			while (_used.Contains(_next))
			{
				// Wraps round rather than overflowing.
				_next = _next == int.MaxValue ? 1 : _next + 1;
			}

			_used.Add(_next);
			return _next;
		}
	}

	/// <summary>The catalogue's collection dictionary, if the document is a portfolio.</summary>
	private PdfDictionary? Collection => Document.File.Catalog.GetDictionary(AttachmentNames.Collection);

	/// <summary>The collection dictionary, creating one — and the catalogue entry — if there is none.</summary>
	private PdfDictionary Ensure()
	{
		if (Collection is { } existing)
		{
			return existing;
		}

		var collection = new PdfDictionary
		{
			{ PdfName.Type, AttachmentNames.Collection },
			{ AttachmentNames.View, PdfName.Of("D") },
		};
		Document.File.Catalog[AttachmentNames.Collection] = collection;
		return collection;
	}

	/// <summary>Reads the folder tree, breadth first.</summary>
	/// <remarks>
	/// Each folder object is visited once, by its object number, so a <c>/Child</c> or <c>/Next</c> chain that
	/// leads back to a folder already read is not walked again.
	/// </remarks>
	internal List<PdfPortfolioFolder> ReadFolders(FolderIndex? index = null)
	{
		var folders = new List<PdfPortfolioFolder>();
		// A tree larger than `MaxFolders` is cut off there rather than walked in full.
		if ((Collection?[AttachmentNames.Folders] as PdfReference)?.Resolve() is not PdfDictionary root)
		{
			return folders;
		}

		// The top folder's own number is seeded, so a `/Child` or `/Next` pointing back at it ends
		// the walk.
		var visited = new HashSet<int> { ((PdfReference)Collection![AttachmentNames.Folders]!).Id.Number };
		var queue = new Queue<PdfPortfolioFolder>();
		var top = new PdfPortfolioFolder(this, root, (PdfReference)Collection[AttachmentNames.Folders]!, null, index);
		folders.Add(top);
		queue.Enqueue(top);
		// The cap is tested in both loops, so the list never exceeds `MaxFolders` entries. Past
		// it, the result is quietly partial.
		while (queue.Count > 0 && folders.Count < MaxFolders)
		{
			var folder = queue.Dequeue();
			var next = folder.Dictionary[AttachmentNames.Child];
			while (next is PdfReference reference && folders.Count < MaxFolders)
			{
				// A revisited object ends the whole sibling chain, not just that entry, since
				// everything after it was reached before.
				if (!visited.Add(reference.Id.Number))
				{
					break;
				}

				if (reference.Resolve() is not PdfDictionary dictionary)
				{
					break;
				}

				var child = new PdfPortfolioFolder(this, dictionary, reference, folder, index);
				folders.Add(child);
				queue.Enqueue(child);
				next = dictionary[AttachmentNames.Next];
			}
		}

		return folders;
	}

	private static string TypeName(PdfPortfolioFieldType type) => type switch
	{
		PdfPortfolioFieldType.Number => "N",
		PdfPortfolioFieldType.Date => "D",
		PdfPortfolioFieldType.FileName => "F",
		PdfPortfolioFieldType.Description => "Desc",
		PdfPortfolioFieldType.Modified => "ModDate",
		PdfPortfolioFieldType.Created => "CreationDate",
		PdfPortfolioFieldType.Size => "Size",
		PdfPortfolioFieldType.CompressedSize => "CompressedSize",
		_ => "S",
	};

	private static PdfPortfolioFieldType ParseType(PdfName? name)
	{
		foreach (var candidate in Enum.GetValues<PdfPortfolioFieldType>())
		{
			// A missing or unknown subtype reads as Text. `TypeName` writes Text, and any
			// undefined value, as "S".
			if (name is not null && name.ToString() == TypeName(candidate))
			{
				return candidate;
			}
		}

		return PdfPortfolioFieldType.Text;
	}
}
