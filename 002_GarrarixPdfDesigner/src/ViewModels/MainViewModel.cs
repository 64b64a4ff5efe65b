/*
 * Declares the state of the main designer window's view model: service references, the open
 * template and its sample data, selection, formatting, style, master page, page strip, tab and
 * panel fields, plus constants for messages, shortcuts and limits. The class derives from the
 * toolkit's ObservableObject, and each field or partial property marked [ObservableProperty] gets
 * a generated public property that raises PropertyChanging and PropertyChanged when set to a
 * different value. Views therefore bind to the generated properties. Assigning a plain field
 * directly raises no notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The main window.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private bool updatingParagraphStyle;
    private bool updatingDocumentSettings;
    private bool rebuildingChapters;
    private SourcePosition? contentsTarget;
    /// <summary>
    /// Starts at 1, while the dots flag starts on and the tab stop count at 8, so a fresh state has
    /// these values before anything is chosen.
    /// </summary>
    private int contentsStart = 1;
    private bool contentsDots = true;
    private int contentsTabStops = 8;
    /// <summary>
    /// These text fields start as empty strings rather than null, so reading them before any
    /// assignment needs no null check.
    /// </summary>
    private string contentsLeader = "";
    private string contentsTitle = "";
    private string listOfKind = "";
    private string listOfTitle = "";
    private string shownErrorSignature = "";
    private string continuedErrorSignature = "";

    /// <summary>Where the templates guide lives.</summary>
    public const string DocsUrl = "https://vendor.example/products/pdf/docs/templates/";

    /// <summary>
    /// The readonly fields can be assigned only in a declaration or a constructor, so these
    /// references stay fixed for the model's lifetime, though the objects they point to may change.
    /// </summary>
    private readonly IFileService files;
    private readonly IRecentFiles recentFiles;
    private readonly ITemplatePreview preview;
    private readonly IDesignerLicense license;
    private readonly DesignerSettings settings;
    private readonly DraftStore drafts;
    /// <summary>
    /// The awaiting side receives an UnsavedChoice only once some code completes this source; the
    /// field is nullable, so it may also hold no source at all.
    /// </summary>
    private TaskCompletionSource<UnsavedChoice>? unsavedAnswer;
    /// <summary>
    /// Initialised to DesignerFonts.Empty, so this field is not null from the start.
    /// </summary>
    private DesignerFonts fonts = DesignerFonts.Empty;
    private CancellationTokenSource? pendingEdit;
    private TemplateDocument? document;
    private DataFile? data;
    private IPreviewSourceMap? sourceMap;
    private bool sourceMapIsCurrent;
    private bool revealSelectionAfterRender;
    private int renderVersion;
    private bool checkingForChanges;
    private bool selectingFromCanvas;
    private bool updatingRecords;
    /// <summary>
    /// The initial readout for an empty record set, shown as text before any data is loaded.
    /// </summary>
    private string currentRecords = "0 of 0";
    private string dataSourceLine = "No records";
    private string dataSearch = "";
    private string recordSearch = "";
    /// <summary>
    /// The toolkit generates a public SelectedRecordIndex property from this field, with partial
    /// OnSelectedRecordIndexChanging and OnSelectedRecordIndexChanged hooks the class may
    /// implement; it starts at 0.
    /// </summary>
    [ObservableProperty]
    private int selectedRecordIndex;
    private string sampleData = "";
    /// <summary>
    /// Created here, so the schema is never null at start, while its source text stays null until
    /// assigned.
    /// </summary>
    private DataSchema schema = new();
    private string? schemaSource;
    private bool applyingDataText;
    /// <summary>
    /// Ordinal comparison is case-sensitive and culture-independent, so "Name" and "name" count as
    /// two different paths, unlike SingleParts below, which ignores case.
    /// </summary>
    private HashSet<string> schemaPaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts true; the saved-file and saved-sample fields below start null.
    /// </summary>
    private bool dataPanelFollowsFile = true;
    private string? dataPanelSavedFile;
    private string? dataPanelSavedSample;
    private bool detachedDataPanel;
    private string? dataPanelError;
    private string? pendingSync;
    private bool loadingEmbeddedData;
    private string embeddedText = "";
    private TemplateEditor? editor;
    private byte[]? savedSource;
    private bool rebuildingOutline;
    private string? editProblem;
    private string editorDocumentName = "";
    private const double FixedDropWidth = 170.07874015748033d;
    private const double FixedDropHeight = 28.34645669291339d;

    /// <summary>
    /// The parts a document has once, such as its table of contents. Lookups ignore letter case,
    /// so a tag spelled in another case still matches; the set's comparer decides this.
    /// </summary>
    private static readonly HashSet<string> SingleParts = new(StringComparer.OrdinalIgnoreCase)
    {
        "toc",
    };

    /// <summary>
    /// The explanation shown when there is nowhere on the page to drop a fixed-size element.
    /// </summary>
    public const string NoContainerText =
        "This page has no flow or page to drop into. Drop onto a page with text, or add a page first.";

    /// <summary>
    /// The explanation shown when a flow element would have to go in, but the flow has no
    /// element on the page to go next to.
    /// </summary>
    public const string NoGapText =
        "Drop next to the text of this page: the flow has nothing on it to drop next to.";

    /// <summary>How far a press may wander and still be a click.</summary>
    internal const double ClickFramePixels = 4d;

    /// <summary>The focus mode gesture, for the window that handles this model's keys.</summary>
    public const string FocusModeKey = "Ctrl+Shift+F";
    private IFontProvider? installedFonts;
    private string? fontsFolder;
    private bool fontsStale;
    private FontPickerViewModel? fontPicker;

    private bool updatingFormat;
    public const string AutomaticChoice = "Automatic";
    private string selectedFontFamily = "";
    private string fontSizeText = "";
    private string selectedParagraphStyle = "";
    private string textAlignment = "";
    private string textColorText = "";
    private string listMarker = "";
    private string lineSpacingText = "";
    private string spaceBeforeText = "";
    private string spaceAfterText = "";
    private string firstLineIndentText = "";
    /// <summary>
    /// The default string comparer is ordinal and case-sensitive, so asset names differing only in
    /// letter case are separate entries.
    /// </summary>
    private readonly Dictionary<string, byte[]> assets = new();
    private string? assetsFolder;
    private IAssetStore? assetStore;
    public const string ExportPdfKey = "Ctrl+Shift+E";
    private bool loadingMaster;
    private string? masterToSelect;
    private bool selectMasterPending;
    /// <summary>
    /// A nullable pair of strings: it either holds both values or no value at all.
    /// </summary>
    private (string, string)? renamedFrom;
    private TemplateEditor? masterEditor;
    private string newMasterName = "";
    private string renameMasterText = "";
    private string masterStatus = "";
    /// <summary>
    /// Keyed by SourcePosition, so lookups rely on that type's own equality and hash code.
    /// </summary>
    private readonly Dictionary<SourcePosition, List<PageBlocks>> pageBlocks = new();
    /// <summary>
    /// The key is a value tuple, which compares component by component, so a drop is found again
    /// only when both the number and the PageDropTarget match.
    /// </summary>
    private readonly Dictionary<(int, PageDropTarget), PageMoveCheck> triedDrops = new();
    /// <summary>
    /// Declared nullable but initialised to an empty array, so it starts as a list with no sections
    /// rather than as null.
    /// </summary>
    private IReadOnlyList<PageSection>? sections = Array.Empty<PageSection>();
    private List<(int First, int Last)>? sectionPages;
    private bool updatingCurrentPage;
    private bool followingView;
    private bool pageStripTooNarrow;
    private bool pageStripForced;
    /// <summary>
    /// These private messages explain to the user why a command needs a selection, a well-formed
    /// template, or a template with pages of its own.
    /// </summary>
    private const string NeedsSelection = "Select an element on the page or in the outline first.";
    private const string NeedsEditableTemplate = "Open a template that is well-formed XML first.";
    private const string PagesTip = "Open a template with pages of its own first. A template that extends another one takes its pages.";
    private QuickInsertTarget? quickInsertTarget;
    public const string ChoosePictureKey = "Ctrl+Alt+P";
    /// <summary>
    /// Private, while ZoneMagnet on the next line is public, so code outside this class can read
    /// the magnet distance but not the tolerance.
    /// </summary>
    private const double ZoneTolerance = 1d;
    public const double ZoneMagnet = 11.338582677165356d;
    public const string CannotPlaceText = "Cannot fix this element on the page: only a block of the flow, such as a paragraph, an image or a table, can be placed.";
    private ToastItem? keepStandardToast;
    /// <summary>
    /// Internal, so it is visible within this assembly only, like ClickFramePixels above.
    /// </summary>
    internal const int MaxBadgesPerElement = 24;
    private string? problemsSource;
    private int problemCursor;
    public const string DocumentationUrl = "https://vendor.example/en/products/pdf-designer/features/";
    private const int MaxDataFields = 80;
    private string fieldFilter = "";
    private string? guidesFile;
    private bool guidesFollowSave;
    private SectionPropertiesViewModel? sectionProperties;
    /// <summary>
    /// The large nudge is ten times the plain one: 10 against 1.
    /// </summary>
    public const double NudgeMillimetres = 1d;
    public const double LargeNudgeMillimetres = 10d;
    private const string SelectionTag = "selection";
    private const string LockedTag = "locked";
    private const string HiddenTag = "hidden";
    private const string NeedsPlacedContent = "Select placed content (<place>) whose x and y are lengths, and that is not locked.";
    private const string NudgeLabel = "Nudge";
    /// <summary>
    /// Created empty here and never reassigned, since the field is readonly; its contents may still
    /// change.
    /// </summary>
    private readonly List<SourcePosition> otherSelected = new();
    private bool keepOtherSelection;
    private byte[]? lastNudgeSource;
    /// <summary>
    /// Held as a long to match the 64-bit tick counts used by DateTime and TimeSpan.
    /// </summary>
    private long lastNudgeTicks;
    private InlineTextEdit? watchedTextEdit;
    /// <summary>
    /// A nullable tuple of a byte array, a SourcePosition array and an optional int; the last
    /// member may be null even when the tuple itself has a value.
    /// </summary>
    private (byte[], SourcePosition[], int?)? selectionWords;
    /// <summary>
    /// Shown in place of a base style name when a style has none.
    /// </summary>
    public const string NoBaseStyle = "(none)";

    /// <summary>How long the inspector waits after a change before reporting it.</summary>
    public const int StylePreviewDelay = 250;
    private bool loadingStyle;
    private DocumentStyles? documentStyles;
    private byte[]? stylesSource;
    private IReadOnlyList<StyleFlag>? styleFlags;
    private string? styleToSelect;
    private int stylePreviewVersion;
    private bool stylePreviewShown;
    private string styleName = "";
    private string baseStyleName = "";
    private string styleChangeText = "";
    private string pendingStyleDelete = "";
    private string renameStyleText = "";
    private int lastRibbonTab;
    /// <summary>
    /// 1048576 is 2^20 and 2097152 is 2^21, so the total session limit is exactly twice the
    /// per-content limit.
    /// </summary>
    internal const int MaxSessionContent = 1048576;
    internal const int MaxSessionTotal = 2097152;
    /// <summary>
    /// Uses the default comparer, so DocumentTab's own Equals and GetHashCode decide which tabs
    /// match.
    /// </summary>
    private readonly Dictionary<DocumentTab, TabState> parked = new();
    /// <summary>
    /// ReferenceEqualityComparer matches by object identity, so two distinct DocumentTab instances
    /// are both kept even if their Equals would call them the same.
    /// </summary>
    private readonly HashSet<DocumentTab> discardedOnExit = new(ReferenceEqualityComparer.Instance);
    private CopiedContent? copied;
    private TaskCompletionSource<SavePromptAnswer>? savePrompt;
    private bool restoringSession;
    private bool switchingTabs;
    private bool selectingFromSource;
    private ToolboxItem? crossTabItem;
    public const string CloseOtherTabsKey = "Ctrl+Alt+W";
    public const string CloseAllTabsKey = "Ctrl+Alt+Shift+W";
    private string savePromptText = "";
    public const string DefaultLastTextColor = "#b91c1c";
    public const int MoreTextColorColumns = 8;
    /// <summary>
    /// Starts at DefaultLastTextColor, so a colour exists before the user picks one.
    /// </summary>
    private string lastTextColor = DefaultLastTextColor;
    public const string NeedsTableRowText = "Only inside a table: select a row or a cell of a table first.";
    public const string NeedsTableCellText = "Only inside a table: select a cell of a table first.";
    /// <summary>
    /// A public limit of three, readable by views that display the toasts.
    /// </summary>
    public const int MaxToasts = 3;
    private SourcePosition? hovered;
    private IPreviewSourceMap? hoveredMap;
    private string hoverReadout = "";
    private const double DefaultListIndent = 18d;
    /// <summary>
    /// A nullable triple of an int and two doubles; null means the value is not set.
    /// </summary>
    private (int, double, double)? writingAt;
    private readonly List<WritingCarets> writingCarets = new();
    private bool chaptersVisible;
    private ChapterItem? selectedChapter;
    private bool showChapterList;
    private bool showElementOutline;
    private bool hasErrorDetails;
    private int selectedTab;
    private int selectedSourceTab;
    private Draft? pendingDraft;
    private bool isDraftOffered;
    private OpenedFile? openedFile;
    private bool isDirty;
    /// <summary>
    /// The generated StatusText property allows null, so a binding may show nothing.
    /// </summary>
    [ObservableProperty]
    private string? statusText;
    private int zoom;
    [ObservableProperty]
    private OutlineNode? selectedOutlineNode;
    private DesignerLicenseStatus? licenseStatus;
    /// <summary>
    /// An enum field starts at its zero value until it is set.
    /// </summary>
    [ObservableProperty]
    private ThemeChoice theme;
    private bool isSourceVisible;
    private bool isOutlineVisible;
    private bool isProblemsVisible;
    private bool isToolboxVisible;
    private bool isPropertiesVisible;
    private bool isFocusMode;
    private bool isRibbonCollapsed;
    private bool isAboutOpen;
    private bool isPageSetupDialogOpen;
    private bool isContentsDialogOpen;
    private bool isCommandPaletteOpen;
    private bool isPictureChooserOpen;
    private bool isMoreTextColorsOpen;
    private bool isDocumentPropertiesOpen;
    private bool isStylesVisible;
    private bool isMastersVisible;
    private bool isPageStripVisible;
    private bool isBold;
    private bool isItalic;
    private MasterItem? selectedMaster;
    private bool isEditingMaster;
    private bool isRenamingMaster;
    private MasterItem? editedMaster;
    private PageStripItem? selectedPage;
    private int currentPageNumber;
    private PageSetup? pageSetup;
    private bool pageSetupChanged;
    private StyleItem? selectedStyle;
    private string? styleFilter;
    private bool isRenamingStyle;
    private string? newStyleName;
    private DocumentTab? activeTab;
    private bool isSavePromptOpen;
    private bool isSplitVertical;

    /// <summary>Whether the outline panel is shown.</summary>
    [ObservableProperty]
    public partial bool ShowOutline { get; set; } = true;

    /// <summary>Whether the source editor is shown.</summary>
    [ObservableProperty]
    public partial bool ShowSource { get; set; }

    /// <summary>Whether the sample data is kept inside the template.</summary>
    [ObservableProperty]
    public partial bool KeepDataInTemplate { get; set; }

    /// <summary>Whether the toolbox is shown.</summary>
    [ObservableProperty]
    public partial bool ShowToolbox { get; set; } = true;

    /// <summary>Whether the properties panel is shown.</summary>
    [ObservableProperty]
    public partial bool ShowProperties { get; set; } = true;

    /// <summary>Whether animations are cut short.</summary>
    [ObservableProperty]
    public partial bool ReduceMotion { get; set; }

    /// <summary>The licence in force, as the status card shows it.</summary>
    [ObservableProperty]
    public partial DesignerLicenseStatus License { get; private set; } = DesignerLicenseStatus.None;
}
