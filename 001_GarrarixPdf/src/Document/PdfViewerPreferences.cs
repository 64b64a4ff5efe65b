using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document {
	/// <summary>
	/// What a conforming reader should show when the file is opened: which panel it starts with (the thumbnails, the bookmarks, an attachments
	/// pane), whether it draws its own title bar, what the pages look like when it prints, and which page to open on and at what zoom, ISO 32000
	/// §12.2. Get it from <see cref="PdfDocument.ViewerPreferences"/>; the settings live in the catalog, so reading this does not change the
	/// document.
	/// </summary>
	/// <remarks>
	/// Everything here is advice to the reader, and a reader is free to ignore any of it.
	/// </remarks>
	public sealed class PdfViewerPreferences {
		private static readonly PdfName[] PageModeNames = [
			PdfName.Of("UseNone"), PdfName.Of("UseOutlines"), PdfName.Of("UseThumbs"), PdfName.Of("FullScreen"),
			PdfName.Of("UseOC"), PdfName.Of("UseAttachments"),
		];

		// The fallback for a missing or unrecognised PageMode is UseNone.

		private static readonly PdfName[] PageLayoutNames = [
			PdfName.Of("SinglePage"), PdfName.Of("OneColumn"), PdfName.Of("TwoColumnLeft"), PdfName.Of("TwoColumnRight"),
			PdfName.Of("TwoPageLeft"), PdfName.Of("TwoPageRight"),
		];

		// The default value is SinglePage, so that is what an absent name reads back as.

		private static readonly PdfName[] DirectionNames = [PdfName.Of("L2R"), PdfName.Of("R2L")];
		private static readonly PdfName[] ScalingNames = [PdfName.Of("AppDefault"), PdfName.Of("None")];
		private static readonly PdfName[] DuplexNames = [
			PdfName.Of("Default"), PdfName.Of("Simplex"), PdfName.Of("DuplexFlipShortEdge"), PdfName.Of("DuplexFlipLongEdge"),
		];

		/// <summary>
		/// These two are only recognised on reading. OpenAt never writes the bounding-box variants.
		/// </summary>
		private static readonly PdfName FitBH = PdfName.Of("FitBH");
		private static readonly PdfName FitBV = PdfName.Of("FitBV");

		private readonly PdfDocument _document;

		internal PdfViewerPreferences(PdfDocument document) => _document = document;

		// ----- the dictionary's own flags -----

		/// <summary>Which panel the reader opens with; <see cref="PdfPageMode.None"/> writes nothing, which the spec means as <c>UseNone</c>.</summary>
		public PdfPageMode PageMode {
			// PageMode and PageLayout are catalog keys, not /ViewerPreferences entries. That is
			// why these two go through WriteEnum on the catalog.
			get => ReadEnum(Catalog.GetName(ViewerNames.PageMode), PageModeNames, PdfPageMode.None);
			set => WriteEnum(Catalog, ViewerNames.PageMode, PageModeNames, value, PdfPageMode.None);
		}

		/// <summary>How pages are laid out in the viewing area; <see cref="PdfPageLayout.SinglePage"/> writes nothing.</summary>
		public PdfPageLayout PageLayout {
			get => ReadEnum(Catalog.GetName(ViewerNames.PageLayout), PageLayoutNames, PdfPageLayout.SinglePage);
			set => WriteEnum(Catalog, ViewerNames.PageLayout, PageLayoutNames, value, PdfPageLayout.SinglePage);
		}

		/// <summary>Hide the reader's tool bars when the document is open. <c>false</c> writes nothing, and the reader keeps whatever it shows by default.</summary>
		public bool HideToolbar {
			get => ReadFlag(ViewerNames.HideToolbar);
			set => WriteFlag(ViewerNames.HideToolbar, value);
		}

		/// <summary>Hide the reader's menu bar when the document is open.</summary>
		public bool HideMenubar {
			get => ReadFlag(ViewerNames.HideMenubar);
			set => WriteFlag(ViewerNames.HideMenubar, value);
		}

		/// <summary>Strip the reader's own window decorations — the title bar included — leaving only the document area.</summary>
		public bool HideWindowUI {
			get => ReadFlag(ViewerNames.HideWindowUI);
			set => WriteFlag(ViewerNames.HideWindowUI, value);
		}

		/// <summary>Resize the window to the first page when the document opens.</summary>
		public bool FitWindow {
			get => ReadFlag(ViewerNames.FitWindow);
			set => WriteFlag(ViewerNames.FitWindow, value);
		}

		/// <summary>Put the window in the middle of the screen when the document opens.</summary>
		public bool CenterWindow {
			get => ReadFlag(ViewerNames.CenterWindow);
			set => WriteFlag(ViewerNames.CenterWindow, value);
		}

		/// <summary>Show the document's <c>Title</c> in the title bar instead of its file name (§12.2.1).</summary>
		public bool DisplayDocTitle {
			get => ReadFlag(ViewerNames.DisplayDocTitle);
			set => WriteFlag(ViewerNames.DisplayDocTitle, value);
		}

		/// <summary>The panel to show when the reader leaves full screen. Only no panel, bookmarks, thumbnails or layers can be written; anything else is refused.</summary>
		public PdfPageMode NonFullScreenPageMode {
			get {
				var preferences = Preferences(create: false);
				return ReadEnum(preferences?.GetName(ViewerNames.NonFullScreenPageMode), PageModeNames, PdfPageMode.None);
			}
			set {
				// These are the only panels the spec allows outside full screen. Full screen
				// itself and attachments are rejected.
				if (value is not (PdfPageMode.None or PdfPageMode.Outlines or PdfPageMode.Thumbnails or PdfPageMode.Layers))
					throw new ArgumentOutOfRangeException(nameof(value), value, "After full-screen mode a reader shows no panel, bookmarks, thumbnails or layers.");
				WritePreference(ViewerNames.NonFullScreenPageMode, PageModeNames, value, PdfPageMode.None);
			}
		}

		/// <summary>The reading order of the document — which end of a two-page spread is first, and on which side the facing pages sit.</summary>
		public PdfReadingDirection Direction {
			get {
				var preferences = Preferences(create: false);
				return ReadEnum(preferences?.GetName(ViewerNames.Direction), DirectionNames, PdfReadingDirection.LeftToRight);
			}
			set => WritePreference(ViewerNames.Direction, DirectionNames, value, PdfReadingDirection.LeftToRight);
		}

		/// <summary>How pages are scaled on a printed copy; <see cref="PdfPrintScaling.AppDefault"/> writes nothing and the reader's own print dialog decides. Pair with <see cref="EnforcePrintScaling"/> to take the decision away from it.</summary>
		public PdfPrintScaling PrintScaling {
			get {
				var preferences = Preferences(create: false);
				return ReadEnum(preferences?.GetName(ViewerNames.PrintScaling), ScalingNames, PdfPrintScaling.AppDefault);
			}
			set => WritePreference(ViewerNames.PrintScaling, ScalingNames, value, PdfPrintScaling.AppDefault);
		}

		/// <summary>
		/// Whether <see cref="PrintScaling"/> is listed in <c>/Enforce</c>, asking the reader not to let the person printing override it.
		/// </summary>
		public bool EnforcePrintScaling {
			get {
				var preferences = Preferences(create: false);
				var enforce = preferences?.GetArray(ViewerNames.Enforce);
				// Comparing with true turns an absent dictionary or array into false.
				return enforce?.Any(item => ViewerNames.PrintScaling.Equals(item.Resolve())) == true;
			}
			set {
				// The dictionary is created only when enabling. Turning the flag off on a file
				// without one writes nothing.
				var preferences = Preferences(create: value);
				if (preferences == null) return;
				var enforce = preferences.GetArray(ViewerNames.Enforce);
				if (value) {
					if (enforce == null) {
						enforce = new PdfArray();
						preferences[ViewerNames.Enforce] = enforce;
					}
					// The getter is consulted again so that an existing /PrintScaling entry is not
					// added a second time.
					if (!EnforcePrintScaling) enforce.Add(ViewerNames.PrintScaling);
				}
				else if (enforce != null) {
					// Walking backwards keeps RemoveAt from shifting entries not yet visited, so
					// every duplicate /PrintScaling is removed.
					for (var i = enforce.Count - 1; i >= 0; i--)
						if (ViewerNames.PrintScaling.Equals(enforce.Get(i))) enforce.RemoveAt(i);
					// /Enforce has to go before Tidy runs, or it keeps /ViewerPreferences from
					// ever counting as empty.
					if (enforce.Count == 0) preferences.Remove(ViewerNames.Enforce);
					Tidy();
				}
			}
		}

		/// <summary>How a duplex device passes the sheet. <c>Default</c> writes nothing and leaves the choice to the printer.</summary>
		public PdfDuplex Duplex {
			get {
				var preferences = Preferences(create: false);
				return ReadEnum(preferences?.GetName(ViewerNames.Duplex), DuplexNames, PdfDuplex.Default);
			}
			set => WritePreference(ViewerNames.Duplex, DuplexNames, value, PdfDuplex.Default);
		}

		/// <summary>Whether the input tray should be chosen by the page size rather than taken from the printer's own paper setting.</summary>
		public bool PickTrayByPdfSize {
			get => ReadFlag(ViewerNames.PickTrayByPDFSize);
			set => WriteFlag(ViewerNames.PickTrayByPDFSize, value);
		}

		/// <summary>How many copies to produce; <c>1</c> writes nothing. Only 1 to 5 is allowed: a stored value outside that range reads back as 1, and writing one throws.</summary>
		public int NumCopies {
			get {
				var preferences = Preferences(create: false);
				var value = preferences?.GetInt(ViewerNames.NumCopies, 1) ?? 1;
				// A stored count outside 1 to 5 reads as 1, the same as when the key is absent.
				return value is >= 1 and <= 5 ? value : 1;
			}
			set {
				ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
				ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 5);
				// A count of one is removed rather than stored, since it is the default.
				WriteValue(ViewerNames.NumCopies, value == 1 ? null : PdfInteger.Of(value));
			}
		}

		/// <summary>Which pages should print when “All” is chosen, as runs of zero-based indices; an empty list writes nothing, and the reader prints every page.</summary>
		public IReadOnlyList<PdfPrintPageRange> PrintPageRange {
			get {
				List<PdfPrintPageRange> pages = [];
				var array = Preferences(create: false)?.GetArray(ViewerNames.PrintPageRange);
				if (array == null) return pages;
				// Pairs of inclusive 1-based numbers; anything off the end of the document is the reader's problem, not this property's.
				for (var i = 0; i + 1 < array.Count; i += 2)
					if (array.Get(i) is PdfInteger first && array.Get(i + 1) is PdfInteger last && first.Value >= 1 && last.Value >= first.Value && last.Value <= int.MaxValue)
						pages.Add(new((int) first.Value - 1, (int) last.Value - 1));
				return pages;
			}
			set {
				ArgumentNullException.ThrowIfNull(value);
				// The array is built locally and written only after every range has passed. One
				// bad range throws before anything in the file changes.
				PdfArray array = [];
				foreach (var range in value) {
					ArgumentNullException.ThrowIfNull(range, nameof(value));
					// LastPage of int.MaxValue would be stored as 2^31, which the getter drops as
					// out of range. It is refused so that every range written reads back.
					if (range.FirstPage < 0 || range.LastPage < range.FirstPage || range.LastPage == int.MaxValue)
						throw new ArgumentException($"The print range {range.FirstPage}–{range.LastPage} is not a run of zero-based page indices.", nameof(value));
					// The addition is done in long, so an index near int.MaxValue cannot overflow.
					array.Add(PdfInteger.Of(range.FirstPage + 1L));
					array.Add(PdfInteger.Of(range.LastPage + 1L));
				}
				WriteValue(ViewerNames.PrintPageRange, array.Count == 0 ? null : array);
			}
		}

		// ----- the /Catalog /OpenAction destination -----

		/// <summary>Which page the document opens on, by index, or <c>null</c> when /OpenAction says nothing that names one.</summary>
		public int? OpenPage => OpenDestination() is { Page: { } page } ? _document.Pages.IndexOf(page) : null;

		/// <summary>How the page is framed when it opens, or <c>null</c> when there is no such destination.</summary>
		public PdfOpenFit? OpenFit => OpenDestination() is { } destination ? destination.Fit : null;

		/// <summary>The zoom factor the page opens at, together with <see cref="OpenFit"/> being <see cref="PdfOpenFit.Zoom"/>; <c>null</c> for any other fit or none.</summary>
		public double? OpenZoom => OpenDestination() is { Fit: PdfOpenFit.Zoom, Zoom: { } zoom } ? zoom : null;

		// ----- fluent setters -----

		/// <summary>
		/// Sets the panel the reader opens with and, when one is given, how the pages are laid out.
		/// </summary>
		/// <returns>This, for further chaining.</returns>
		public PdfViewerPreferences OpenWith(PdfPageMode panel, PdfPageLayout? layout = null) {
			PageMode = panel;
			if (layout is { } chosen) PageLayout = chosen;
			return this;
		}

		/// <summary>
		/// Sets whichever of the print preferences are given — duplex, scaling, copies, tray selection by page size and the page ranges — and leaves the rest as they are.
		/// </summary>
		/// <returns>This, for further chaining.</returns>
		public PdfViewerPreferences Print(PdfDuplex? duplex = null, PdfPrintScaling? scaling = null, int? copies = null, bool? pickTrayByPdfSize = null, IEnumerable<PdfPrintPageRange>? pages = null) {
			// Assignments run in this order and are not undone. If copies is out of range, duplex
			// and scaling have already been written when it throws.
			if (duplex is { } sides) Duplex = sides;
			if (scaling is { } resize) PrintScaling = resize;
			if (copies is { } quantity) NumCopies = quantity;
			if (pickTrayByPdfSize is { } byPageSize) PickTrayByPdfSize = byPageSize;
			// The pages are copied into a list before they are stored.
			if (pages is not null) PrintPageRange = pages.ToList();
			return this;
		}

		/// <summary>
		/// Opens on a given page fitted to the window — the whole page, or only its width or its height.
		/// </summary>
		/// <remarks>
		/// This writes an explicit destination array to /OpenAction, replacing whatever was there.
		/// </remarks>
		/// <returns>This, for further chaining.</returns>
		public PdfViewerPreferences OpenAt(int pageIndex, PdfOpenFit fit = PdfOpenFit.Page) {
			var page = _document.Pages[pageIndex];
			PdfArray destination = fit switch {
				PdfOpenFit.Page => [page.Reference, ViewerNames.Fit],
				PdfOpenFit.Width => [page.Reference, ViewerNames.FitH, PdfNull.Instance],
				PdfOpenFit.Height => [page.Reference, ViewerNames.FitV, PdfNull.Instance],
				_ => throw new ArgumentOutOfRangeException(nameof(fit), fit, "Use OpenAt(pageIndex, zoom) for a fixed zoom."),
			};
			Catalog[ViewerNames.OpenAction] = destination;
			return this;
		}

		/// <summary>
		/// The page opens at a given zoom factor — an <c>XYZ</c> destination with the location left to the reader.
		/// </summary>
		/// <returns>This, for further chaining.</returns>
		public PdfViewerPreferences OpenAt(int pageIndex, double zoom) {
			// The negated comparison also rejects NaN, which fails every comparison.
			if (!(zoom > 0) || double.IsInfinity(zoom)) throw new ArgumentOutOfRangeException(nameof(zoom), zoom, "The zoom factor must be positive.");
			var page = _document.Pages[pageIndex];
			// Null left and top keep the reader's current position, so only the zoom is fixed.
			Catalog[ViewerNames.OpenAction] = new PdfArray { page.Reference, ViewerNames.XYZ, PdfNull.Instance, PdfNull.Instance, PdfPageTransition.Number(zoom) };
			return this;
		}

		/// <summary>Removes /OpenAction, leaving whatever the reader opens on by default.</summary>
		/// <returns>This, for further chaining.</returns>
		public PdfViewerPreferences ClearOpenAction() {
			Catalog.Remove(ViewerNames.OpenAction);
			return this;
		}

		/// <summary>Removes every key this object owns and leaves the rest of the catalog alone — destructive, unlike setting everything back to its fallback.</summary>
		public void Clear() {
			// Only these four keys are touched. The document's other catalog entries are left as
			// they are.
			Catalog.Remove(ViewerNames.ViewerPreferences);
			Catalog.Remove(ViewerNames.PageMode);
			Catalog.Remove(ViewerNames.PageLayout);
			Catalog.Remove(ViewerNames.OpenAction);
		}

		private PdfDictionary Catalog => _document.File.Catalog;

		// ----- primitives -----

		private static T ReadEnum<T>(PdfName? name, PdfName[] names, T fallback) where T : struct, Enum {
			var index = name == null ? -1 : Array.IndexOf(names, name);
			return index >= 0 ? (T) (object) index : fallback;
		}

		/// <summary>
		/// Every value of T must have a name at its own index, because the value itself indexes the
		/// array. Writing the fallback stores null rather than its name, so the default stays
		/// implicit.
		/// </summary>
		private static void WriteEnum<T>(PdfDictionary dictionary, PdfName key, PdfName[] names, T value, T fallback) where T : struct, Enum {
			if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value), value, $"Unknown {typeof(T).Name} value.");
			dictionary[key] = EqualityComparer<T>.Default.Equals(value, fallback) ? null : names[(int) (object) value];
		}

		private void WritePreference<T>(PdfName key, PdfName[] names, T value, T fallback) where T : struct, Enum {
			if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value), value, $"Unknown {typeof(T).Name} value.");
			WriteValue(key, EqualityComparer<T>.Default.Equals(value, fallback) ? null : names[(int) (object) value]);
		}

		/// <summary>
		/// Only an explicit true counts. False, a missing key or a non-boolean value all read as
		/// false.
		/// </summary>
		private bool ReadFlag(PdfName key) => Preferences(create: false)?.Get(key) is PdfBoolean { Value: true };

		private void WriteFlag(PdfName key, bool value) => WriteValue(key, value ? PdfBoolean.True : null);

		private void WriteValue(PdfName key, PdfObject? value) {
			// Clearing a key never creates the dictionary, and reading never creates it either.
			var preferences = Preferences(create: value != null);
			if (preferences == null) return;
			preferences[key] = value;
			if (value == null) Tidy();
		}

		/// <summary>
		/// Called after a key is removed, so that dropping the last preference also drops the
		/// dictionary.
		/// </summary>
		private void Tidy() {
			// A /ViewerPreferences that ends up empty is noise in the file rather than information.
			if (Catalog[ViewerNames.ViewerPreferences] is PdfDictionary { Count: 0 })
				Catalog.Remove(ViewerNames.ViewerPreferences);
		}

		private PdfDictionary? Preferences(bool create) {
			var existing = Catalog.GetDictionary(ViewerNames.ViewerPreferences);
			if (existing != null) return existing;
			if (!create) return null;
			existing = new PdfDictionary();
			Catalog[ViewerNames.ViewerPreferences] = existing;
			return existing;
		}

		private (PdfPage? Page, PdfOpenFit Fit, double? Zoom)? OpenDestination() {
			// A /GoTo action wrapping the destination is accepted as well as a bare destination array.
			PdfObject? destination = Catalog.Get(ViewerNames.OpenAction);
			// Only a /GoTo action is unwrapped. Any other action type falls through to the array
			// check and reads as no destination.
			if (destination is PdfDictionary action && DocumentNames.GoTo.Equals(action.GetName(DocumentNames.S))) destination = action.Get(DocumentNames.D);
			// A named destination, or an array without a page reference and a second entry, yields
			// no destination.
			if (destination is not PdfArray { Count: >= 2 } array || array[0] is not PdfReference reference) return null;
			// A destination naming a page that is not in the page tree reads back as no destination at all.
			if (_document.Pages.FirstOrDefault(page => page.Reference.Equals(reference)) is not { } page) return null;
			// An XYZ destination always reports Zoom, with a zoom only when a positive number sits
			// in the fifth slot. FitBH and FitBV count as width and height. Any other name, or a
			// non-name in the second slot, counts as the whole page.
			return array.Get(1) is PdfName fit
				? ViewerNames.XYZ.Equals(fit)
					? (page, PdfOpenFit.Zoom, array.Count >= 5 && Cos.TryNumber(array.Get(4), out var zoom) && zoom > 0 ? zoom : null)
					: (page, ViewerNames.FitH.Equals(fit) || FitBH.Equals(fit) ? PdfOpenFit.Width : ViewerNames.FitV.Equals(fit) || FitBV.Equals(fit) ? PdfOpenFit.Height : PdfOpenFit.Page, null)
				: (page, PdfOpenFit.Page, null);
		}
	}
}
