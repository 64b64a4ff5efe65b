/*
 * Part of the main view model that carries out editing and file-opening operations: moving
 * sections and pages, inserting pictures and tables, and opening sample data or templates. Edits
 * go through EditAsync. Where a move returns a selection, the code finds the page that selection
 * starts on, selects it in the page strip, scrolls the canvas to it and writes a status line.
 * Opening a file replaces the document or data state, lays the pages out again with RenderAsync
 * and adds RenderAsync's text to the status. Every await uses ConfigureAwait(true), so the code
 * resumes on the captured context before it sets bound properties.
 */
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
	/// <summary>
	/// Applies a section move, then goes to the page the moved section now starts on and says where
	/// it ended up.
	/// </summary>
	private async Task MoveSectionAsync(Func<EditResult> move)
	{
		// The lambda stores the move's result so it can be read after EditAsync completes. It
		// stays null if EditAsync never calls the lambda.
		EditResult? moved = null;
		await EditAsync(() => moved = move()).ConfigureAwait(true);

		// If there is no selection, no first page or no strip item for that page, the method
		// returns without navigating or setting a status.
		if (moved?.Selection is not { } selection
		    || FirstPageOf(selection) is not { } page
		    || ItemOf(page) is not { } item)
			return;

		CurrentPageItem = item;
		Canvas.GoToPage(page);

		var pages = PagesOfSection(SectionIndexOf(item));
		// A section spanning pages 4 to 6 gives "pages 4 to 6". A section with one page, or none
		// found, gives "page N", using the selection's first page.
		var where = pages.Count <= 1
			? string.Create(CultureInfo.InvariantCulture, $"page {page}")
			: string.Create(CultureInfo.InvariantCulture, $"pages {pages[0].Number} to {pages[pages.Count - 1].Number}");

		StatusText = string.Create(CultureInfo.InvariantCulture,
			$"Section moved. It is now section {item.SectionNumber}, on {where}.");
	}

	/// <summary>
	/// Inserts every picture among the dropped or pasted files, in one edit, and says which files
	/// were left out and why.
	/// </summary>
	private async Task InsertPicturesAsync(
		IReadOnlyList<OpenedFile> files,
		SourcePosition? target,
		DropPlacement placement,
		PagePoint? free,
		double maxWidth,
		string verb)
	{
		var problems = new List<string>();
		var markup = new List<string>();
		var widths = new List<double>();
		string? conversionNote = null;

		// A file that fails a check adds a message and is skipped, so one bad file does not stop
		// the rest.
		foreach (var file in files)
		{
			var kind = ImageImport.KindOf(file.Name);
			// A file is accepted if its name marks it as an image, IsPicture accepts it, or its
			// bytes look like SVG. A rejected file whose kind is not Other is reported as a
			// template or data file dropped together with pictures.
			if (kind != DroppedFileKind.Image && !IsPicture(file) && !ImageImport.LooksLikeSvg(file.Content))
			{
				problems.Add(kind == DroppedFileKind.Other
					? $"Cannot use {file.Name}: it is not a picture. Use PNG, JPEG, GIF, BMP, WebP, TIFF or SVG."
					: $"Left out {file.Name}: drop a template or sample data on its own.");
				continue;
			}

			if (file.Content.Length == 0)
			{
				problems.Add($"Cannot use {file.Name}: the file cannot be read.");
				continue;
			}

			var image = ImageImport.TryRead(file.Content, file.Name, ConvertToPng, out var error);
			if (image is null)
			{
				problems.Add(error);
				continue;
			}

			var (source, note) = await SourceOfAsync(image).ConfigureAwait(true);
			// Only the first non-null conversion note is kept.
			conversionNote ??= note;
			markup.Add(image.Markup(source, maxWidth));
			// For an 800-wide picture and maxWidth 500, the recorded width is 500. A maxWidth of 0
			// or less means no limit, so 800 is recorded.
			widths.Add(maxWidth > 0 ? Math.Min(image.Width, maxWidth) : image.Width);
		}

		// If no picture is usable, no edit is made, and the first problem is shown both as a toast
		// and as the status.
		if (markup.Count == 0)
		{
			var message = problems.Count > 0 ? problems[0] : "Nothing to insert.";
			Notify(ToastKind.Error, message);
			StatusText = message;
			return;
		}

		// With verb "Paste" and three pictures, the label is "Paste 3 pictures". Any other verb
		// gives "Insert".
		var label = (verb == "Paste" ? "Paste " : "Insert ")
		            + (markup.Count == 1
			            ? "picture"
			            : string.Create(CultureInfo.InvariantCulture, $"{markup.Count} pictures"));

		await EditAsync(() => InsertPictureMarkup(target, placement, free, markup, widths, label)).ConfigureAwait(true);

		// The conversion note comes before the problems, and nulls are dropped. The joined text
		// extends the status that the edit left behind. A toast appears only when there are
		// problems, not for a conversion note on its own.
		var notes = string.Join(" ", problems.Prepend(conversionNote).Where(p => p is not null));
		if (notes.Length > 0)
		{
			StatusText = StatusText + ". " + notes;
			if (problems.Count > 0)
				Notify(ToastKind.Error, problems[0]);
		}
	}

	/// <summary>
	/// Inserts a table of the picked size and, when it is selected afterwards, starts writing in its
	/// first cell.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanEdit))]
	private async Task InsertTableAsync(string size)
	{
		if (!TryParseTableSize(size, out var rows, out var columns))
		{
			StatusText = "Pick a size, such as 3 rows by 4 columns.";
			return;
		}

		var markup = TemplateEditor.TableMarkup(rows, columns, rows > 1);
		var title = string.Create(CultureInfo.InvariantCulture, $"Table {rows} x {columns}");
		await InsertItemAsync(new ToolboxItem(title,
			$"A table with {rows.ToString(CultureInfo.InvariantCulture)} rows and {columns.ToString(CultureInfo.InvariantCulture)} columns.",
			[markup])).ConfigureAwait(true);

		// Writing starts only if the node selected after the insert is a table element with at
		// least one cell.
		if (editor is not null
		    && SelectedOutlineNode is { } node
		    && editor.ElementAt(node.Position) is { LocalName: "table" }
		    && editor.CellPositions(node.Position) is { Count: >= 1 } cells)
		{
			// The status is read before BeginWriting, so the typing hint is added to the insertion
			// message as it stood then.
			var status = StatusText;
			if (BeginWriting(cells[0], true, 0, 0, null) is not null)
			{
				SelectedRibbonTab = TableRibbonTab;
				StatusText = status.TrimEnd('.') + ". Type into the first cell; Tab goes to the next cell.";
			}
		}
	}

	/// <summary>Opens a sample data file and lays the pages out again with it.</summary>
	private async Task OpenDataAsync(OpenedFile file, CancellationToken cancellationToken)
	{
		DataSet parsed;
		try
		{
			// Only a FormatException is caught here. In that case the current data and record view
			// stay as they were.
			parsed = DataSet.Parse(file.Name, file.Content);
		}
		catch (FormatException e)
		{
			StatusText = $"Cannot read {file.Name}: {e.Message}";
			return;
		}

		// The new data replaces any earlier data, and the record view restarts at the first
		// record.
		data = new DataFile(parsed, file.Bookmark, file.Modified);
		ShowRecords(0);

		var count = parsed.Records.Count == 1
			? "1 record"
			: string.Create(CultureInfo.InvariantCulture, $"{parsed.Records.Count} records");

		var rendered = await RenderAsync(cancellationToken, false).ConfigureAwait(true);
		StatusText = $"Opened {file.Name} ({count}){rendered}";
	}

	/// <summary>
	/// Moves a page of the strip to where it was dropped, then goes to its new place.
	/// </summary>
	public async Task MovePageAsync(PageStripItem item, PageDropTarget target)
	{
		ArgumentNullException.ThrowIfNull(item);
		ArgumentNullException.ThrowIfNull(target);

		if (editor is null)
			return;

		// CheckPageMove returns either a plan or, when there is none, an optional reason the page
		// cannot move.
		var check = CheckPageMove(item, target);
		var plan = check.Plan;
		if (plan is null)
		{
			StatusText = check.Why ?? "The page stays where it is.";
			return;
		}

		// Both facts are read from the plan before the edit runs and are used for the messages
		// after it.
		var takesBlock = plan.TakesLoop();
		var changesFirstPage = plan.ChangesFirstPage;

		EditResult? moved = null;
		await EditAsync(() => moved = plan.Edit()).ConfigureAwait(true);

		if (moved?.Selection is not { } selection)
			return;

		// When the source map is current and locates the selection, the lowest page among its
		// boxes wins. For example, boxes on pages 7 and 8 give 7. Otherwise FirstPageOf is used.
		var page = sourceMap is { } map && sourceMapIsCurrent
		           && map.Locate(selection) is { Count: > 0 } boxes
			? boxes.Min(b => b.PageNumber)
			: FirstPageOf(selection);

		if (page is { } number && ItemOf(number) is { } landed)
		{
			CurrentPageItem = landed;
			Canvas.GoToPage(number);
			StatusText = takesBlock
				? string.Create(CultureInfo.InvariantCulture,
					$"Page moved to place {number}. It starts a repeated block, so all the pages of that block moved with it.")
				: string.Create(CultureInfo.InvariantCulture, $"Page moved to place {number}.");
		}

		// This notice appears even when the moved page could not be located, and it offers Undo.
		if (changesFirstPage)
			Notify(ToastKind.Info,
				"The first page now shows the first-page header, footer and layers of another section.",
				"Undo", UndoCommand);
	}

	/// <summary>
	/// Opens a template in a tab of its own, or goes to its tab when it is already open, and lays
	/// out its pages.
	/// </summary>
	private async Task OpenTemplateAsync(OpenedFile file, string? sourceUrl, CancellationToken cancellationToken)
	{
		// If the file already has a tab, ShowOpenTabAsync has handled it and nothing else happens.
		if (await ShowOpenTabAsync(file).ConfigureAwait(true))
			return;

		BeginTab(file.Name);
		CancelPendingEdit();
		IsModified = false;
		document = new TemplateDocument(file.Name, file.Content)
		{
			Bookmark = file.Bookmark,
			Modified = file.Modified,
			SourceUrl = sourceUrl,
		};
		// Data is cleared before LoadEmbeddedData, so only data embedded in this template can be
		// present afterwards.
		data = null;
		CurrentFile = file;
		ShowSourceText();

		var embeddedProblem = LoadEmbeddedData();
		// -1 is passed when the template brings no data, and 0 selects the first record otherwise.
		ShowRecords(data is null ? -1 : 0);
		ShowEmbeddedDataProblem(embeddedProblem);

		var opened = string.Create(CultureInfo.InvariantCulture,
			$"Opened {file.Name} ({file.Content.Length:N0} bytes)");
		var remembered = Remember(new RecentFile(file.Name)
		{
			Folder = file.Folder,
			Bookmark = file.Bookmark,
			OpenedAt = DateTimeOffset.Now,
		});

		// This interim status is shown during layout and replaced once RenderAsync finishes.
		StatusText = opened + ". Laying out the pages...";
		var rendered = await RenderAsync(cancellationToken, false).ConfigureAwait(true);
		StatusText = opened + rendered + remembered;
		// The session is saved only after layout has completed.
		SaveSession();
	}
}
