using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The designer's whole state and every command.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
	/// <summary>The full report of the error the dialog shows, for copying.</summary>
	[ObservableProperty]
	public partial string? ErrorDetails { get; private set; }

	/// <summary>How often the shown error came again while the dialog was open.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasErrorRepeats), nameof(ErrorRepeatsText))]
	public partial int ErrorRepeats { get; private set; }

	/// <summary>How many different errors came while the dialog was open.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasErrorRepeats), nameof(ErrorRepeatsText))]
	public partial int OtherErrors { get; private set; }

	/// <summary>
	/// Either count alone is enough to show the repeat line.
	/// </summary>
	public bool HasErrorRepeats => ErrorRepeats > 0 || OtherErrors > 0;

	public string ErrorRepeatsText
	{
		get
		{
			string? repeats = ErrorRepeats switch
			{
				0 => null,
				1 => "The same problem came once more.",
				_ => string.Format(CultureInfo.InvariantCulture, "The same problem came {0} more times.", ErrorRepeats),
			};
			string? others = OtherErrors switch
			{
				0 => null,
				1 => "One other problem came too.",
				_ => string.Format(CultureInfo.InvariantCulture, "{0} other problems came too.", OtherErrors),
			};
			// Null parts are dropped, so both counts at zero give an empty string. For example,
			// ErrorRepeats 2 and OtherErrors 1 give "The same problem came 2 more times. One other
			// problem came too."
			return string.Join(" ", new[] { repeats, others }.Where(line => line is not null));
		}
	}

	/// <summary>
	/// Shows a caught error in the error dialog. While the dialog is open a
	/// further error is only counted; one the user already continued past
	/// only sets the status line.
	/// </summary>
	public void ReportError(CrashReport report, string? logLocation, bool isRepeat = false)
	{
		ArgumentNullException.ThrowIfNull(report);
		// Raised for every report, before the dialog check, so a report that is only counted or
		// only sets the status line still raises it.
		RecoveredFromError?.Invoke(this, EventArgs.Empty);

		var signature = report.Signature;
		// While the dialog is open the summary and details stay those of the first error. Later
		// reports only raise the counts the dialog shows under them.
		if (IsErrorDialogOpen)
		{
			// The same signature as the shown error counts as a repeat; any other signature counts
			// as a different error.
			if (signature == shownErrorSignature)
			{
				ErrorRepeats++;
				return;
			}
			OtherErrors++;
			return;
		}

		// Only a report flagged as a repeat is kept out of the dialog, and only when it matches
		// the error the user closed the dialog on. Any other error opens the dialog again.
		if (isRepeat && signature == continuedErrorSignature)
		{
			StatusText = "The same error came again. The Designer kept your work";
			return;
		}

		// Starting a new dialog resets both counts. Clearing the continued signature means that
		// once a different error has been shown, the earlier one opens the dialog again if it
		// comes back.
		shownErrorSignature = signature;
		continuedErrorSignature = null;
		ErrorRepeats = 0;
		OtherErrors = 0;
		ErrorSummary = report.Summary;
		ErrorDetails = report.Details;
		// Which message is shown depends on whether a template is open when the error is reported.
		ErrorMessage = HasDocument
			? "The Designer ran into a problem and stopped what it was doing. Your template is still open with all your changes. Save it now to be safe, or continue working."
			: "The Designer ran into a problem and stopped what it was doing. You can continue working.";
		// A null location means the crash log was not written, so the dialog points to copying the
		// details instead.
		ErrorLogText = logLocation is null
			? "The crash log could not be written. Use \"Copy details\" to keep the report."
			: "A crash log was written to " + logLocation + ".";
		IsErrorDialogOpen = true;
		StatusText = "The Designer caught an error and kept your work";
	}

	/// <summary>The open template's name and source, for a crash log, or null.</summary>
	public CrashSnapshot? CrashSnapshot()
	{
		// Reading the field once means the null check and the snapshot use the same document.
		var current = document;
		if (current is null) return null;
		return new CrashSnapshot(current.Name, SourceText);
	}

	[RelayCommand]
	private async Task CopyErrorDetailsAsync()
	{
		try
		{
			// Resuming on the captured context lets the status line be set back on the thread the
			// command ran on.
			await Clipboard.SetTextAsync(ErrorDetails).ConfigureAwait(true);
			StatusText = "Copied the error details";
		}
		catch (Exception e) when (e is InvalidOperationException or NotSupportedException or IOException)
		{
			StatusText = "Cannot copy the error details: " + e.Message;
		}
	}

	[RelayCommand]
	private void ContinueAfterError()
	{
		CloseErrorDialog();
	}

	[RelayCommand]
	private async Task SaveAfterErrorAsync()
	{
		// The dialog closes before saving and stays closed even when Save cannot run. A save that
		// then fails is reported as a new error rather than counted against this one.
		CloseErrorDialog();
		if (SaveCommand.CanExecute(null))
		{
			await SaveCommand.ExecuteAsync(null).ConfigureAwait(true);
		}
	}

	private void CloseErrorDialog()
	{
		// Both Continue and Save close through here. Either way the shown error becomes the
		// continued one, so a flagged repeat of it later only updates the status line.
		continuedErrorSignature = shownErrorSignature;
		IsErrorDialogOpen = false;
	}

	/// <summary>The designer's documentation page.</summary>
	public static Uri DocsUri { get; } = new("https://pdf-designer.example/docs/");

	/// <summary>
	/// Uses a new TemplatePreview and goes on through the overload below.
	/// </summary>
	public MainViewModel(IFileService files, IRecentFiles recentFiles, string platformName)
		: this(files, recentFiles, platformName, new TemplatePreview())
	{
	}

	/// <summary>
	/// Uses a license fixed at None and settings held in an InMemorySettingsStore.
	/// </summary>
	public MainViewModel(IFileService files, IRecentFiles recentFiles,
		string platformName, ITemplatePreview preview)
		: this(files, recentFiles, platformName, preview,
			new FixedDesignerLicense(DesignerLicenseStatus.None),
			new DesignerSettings(new InMemorySettingsStore()))
	{
	}

	/// <summary>Raised when the source editor should move to a place in the source.</summary>
	public event EventHandler<SourceNavigationEventArgs>? SourceNavigationRequested;

	/// <summary>The pages panel.</summary>
	public CanvasViewModel Canvas { get; }

	/// <summary>The designer's own fonts.</summary>
	public DesignerFonts? Fonts
	{
		get => fonts;
		init
		{
			// The field is set first because RefreshFonts, called just below, runs on the new set
			// straight away, so the pickers are filled at construction.
			fonts = value;

			if (value is not null)
			{
				// Keep the choices current when the folder changes, say a
				// file arrives by email while the designer is open.
				value.Changed += (_, _) =>
				{
					RefreshFonts();
				};
				RefreshFonts();
			}
		}
	}

	/// <summary>The same fonts in the shape the font pickers bind to.</summary>
	public ObservableCollection<DesignerFontFamily> DesignerFontFamilies { get; } = [];

	/// <summary>Reads the web addresses an open template names.</summary>
	public IUrlTemplateLoader? UrlLoader { get; init; }

	/// <summary>
	/// The source/preview pipeline's editing cadence. A test can shrink it.
	/// </summary>
	public TimeSpan EditDelay { get; init; } = TimeSpan.FromMilliseconds(450);

	/// <summary>A saved draft waiting for a decision, or null.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasDraft), nameof(DraftTitle), nameof(DraftSavedText))]
	public partial Draft? PendingDraft { get; private set; }

	public bool HasDraft => PendingDraft is not null;

	public string DraftTitle => PendingDraft?.Name ?? string.Empty;

	public string DraftSavedText =>
		PendingDraft is { SavedAt: var savedAt }
			? "Changed " + savedAt.ToLocalTime().ToString(
				"d MMM yyyy, HH:mm", System.Globalization.CultureInfo.CurrentCulture)
			: string.Empty;

	/// <summary>The address in the box, to open.</summary>
	[ObservableProperty]
	public partial string TemplateUrl { get; set; } = string.Empty;

	public static string Title => "Garrarix PDF Designer";

	/// <summary>
	/// The platform the process is on - "linux, x64" and the like - set by
	/// the app's entry point. Diagnostics carry it so a report names the
	/// build that produced it.
	/// </summary>
	public string PlatformName { get; }

	/// <summary>The Library version printed in the status bar.</summary>
	public static string LibraryVersion { get; } =
		typeof(Garrarix.Pdf.Document.PdfDocument).Assembly.GetName().Version is { } version
			? $"Library {version.Major}.{version.Minor}"
			: "Library 1.x";

	/// <summary>Starting points that are blank pages.</summary>
	public static IReadOnlyList<TemplateChoice> Blanks => TemplateLibrary.Blanks;

	/// <summary>Starting points with content and styling already in them.</summary>
	public static IReadOnlyList<TemplateChoice> Starters => TemplateLibrary.Starters;

	/// <summary>Complete letters and forms.</summary>
	public static IReadOnlyList<TemplateChoice> Samples => TemplateLibrary.Samples;

	public ObservableCollection<RecentFileItem> RecentFiles { get; } = [];
	public bool HasRecentFiles => RecentFiles.Count > 0;

	public ObservableCollection<OutlineNode> Outline { get; } = [];

	/// <summary>Moves the outline's selection one step among the shown nodes; false when it cannot move.</summary>
	public bool WalkTree(TreeStep step)
	{
		OutlineNode? node = SelectedOutlineNode;
		var siblings = (node?.Parent?.Children ?? Outline).Where(n => n.IsShown).ToList();
		int index = node is null ? -1 : siblings.IndexOf(node);
		OutlineNode? target = step switch
		{
			_ when node is null => step is TreeStep.Next or TreeStep.FirstChild ? siblings.FirstOrDefault() : null,
			TreeStep.Previous => index > 0 ? siblings[index - 1] : null,
			TreeStep.Next => index >= 0 && index < siblings.Count - 1 ? siblings[index + 1] : null,
			TreeStep.Parent => node.Parent,
			_ => node.Children.FirstOrDefault(n => n.IsShown),
		};
		if (target is null) return false;
		if (step == TreeStep.FirstChild && node is not null) node.IsExpanded = true;
		SelectedOutlineNode = target;
		return true;
	}

	/// <summary>What the user has typed into the layer tree's filter box.</summary>
	[ObservableProperty]
	public partial string OutlineFilter { get; set; } = string.Empty;

	/// <summary>
	/// What the tree's search strip reports above itself: how many layers
	/// matched, no match, or nothing, which says the filter hides nothing.
	/// </summary>
	[ObservableProperty]
	public partial string OutlineFilterStatus { get; private set; } = string.Empty;

	/// <summary>Whether the tree's find strip is open.</summary>
	[ObservableProperty]
	public partial bool IsOutlineSearchOpen { get; set; }

	/// <summary>
	/// Withdraws the filter, and with it the search strip.
	/// </summary>
	[RelayCommand]
	private void ClearOutlineFilter()
	{
		OutlineFilter = string.Empty;
		IsOutlineSearchOpen = false;
	}

	private void ApplyOutlineFilter()
	{
		var shown = OutlineNode.Filter(Outline, OutlineFilter);
		// The tree is filtered even for a blank filter, but the status stays empty then. For
		// example, 3 matches give "3 elements match."
		OutlineFilterStatus = string.IsNullOrWhiteSpace(OutlineFilter)
			? ""
			: shown switch
			{
				0 => "No element matches.",
				1 => "1 element matches.",
				_ => $"{shown} elements match.",
			};
	}

	public bool IsOutlineEmpty => Outline.Count == 0;

	/// <summary>
	/// What the layer panel says while it has nothing to show. Without an
	/// open file that is not a broken tree, but the unexplained absence of
	/// one, so the message names which it is.
	/// </summary>
	public string OutlineEmptyText =>
		HasDocument
			? "No outline: the source is not well-formed XML. The problems list says where."
			: "No template open";

	/// <summary>
	/// The headline of the pages panel while it has nothing to show. While a
	/// layout is running it says so, so the interval does not read as failure.
	/// </summary>
	public string CanvasEmptyTitle =>
		IsBusy
			? "Laying out the pages…"
			: HasDocument ? "No pages to show" : "No template open";

	public string CanvasEmptyText =>
		IsBusy
			? "The pages show here in a moment."
			: HasDocument
				? "The template has errors, or the layout cannot place its content. "
					+ "The problems list under the source says why."
				: "Open an AXT template to start.";

	public ObservableCollection<PreviewDiagnostic> Problems { get; } = [];
	public bool HasProblems => Problems.Count > 0;

	/// <summary>
	/// The names to choose between: the node names under the data file's root,
	/// in document order, one per record. Empty without data, or when the file
	/// is not name/value/record data of any kind.
	/// </summary>
	public ObservableCollection<string> Records { get; } = [];

	public bool HasData => data is not null;

	/// <summary>True when the file holds more than one record, so there is a choice.</summary>
	public bool HasManyRecords => Records.Count > 1;

	/// <summary>What the data panel names the open records as, its title.</summary>
	public string DataName => data?.Set.Name ?? "Open data";

	/// <summary>The open template's file, or null when none is open.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasDocument), nameof(ShowsRibbon), nameof(DocumentTitle), nameof(OutlineEmptyText),
		nameof(CanvasEmptyTitle), nameof(CanvasEmptyText), nameof(ExportTip))]
	[NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SaveAsCommand), nameof(CloseTemplateCommand), nameof(OpenDataCommand),
		nameof(ExportPdfCommand), nameof(ReloadCommand))]
	[NotifyCanExecuteChangedFor(nameof(EditSampleDataCommand), nameof(PrettyPrintDataCommand),
		nameof(SyncDataCommand), nameof(SaveDataCommand))]
	public partial OpenedFile? CurrentFile { get; private set; }

	public bool HasDocument => CurrentFile is not null;

	public string DocumentTitle
	{
		get
		{
			// Untitled templates never show the changed mark. A saved file named a.axt with edits
			// reads "a.axt (changed) - Garrarix PDF Designer".
			if (document is null) return Title;
			if (document.IsUntitled) return document.Name + " (not saved) - " + Title;
			return (IsModified ? document.Name + " (changed) - " : document.Name + " - ") + Title;
		}
	}

	/// <summary>True when the source has changes not yet saved.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DocumentTitle), nameof(SourceStateText))]
	public partial bool IsModified { get; private set; }

	/// <summary>
	/// What the unsaved-changes bar says, or null when there is nothing to ask.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnsavedPrompt))]
	public partial string? UnsavedPrompt { get; private set; }

	public bool HasUnsavedPrompt => UnsavedPrompt is not null;

	/// <summary>Whether the source is saved, in plain words.</summary>
	public string SourceStateText => IsModified ? "Edited, not saved" : "Saved";

	[ObservableProperty]
	public partial string SourceText { get; private set; } = string.Empty;

	/// <summary>How many words the template's text holds.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(WordCountText))]
	public partial int WordCount { get; private set; }
}
