using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    #region AvaloniaXaml

    public MainView()
    {
        // Loads MainView.axaml and takes its named controls into their fields.
        InitializeComponent();
        // The keys of MainView.axaml, with the platform's command key where they say Ctrl.
        foreach (var binding in KeyBindings) binding.Gesture = PlatformGesture(binding.Gesture.ToString());
        ToastList.ItemTemplate = new FuncDataTemplate<ToastItem>((_, _) => CreateToast());
        ToolboxRailList.ItemTemplate = new FuncDataTemplate<ToolboxRailEntry>((_, _) => CreateRailEntryButton());
        PaletteList.ItemTemplate = new FuncDataTemplate<PaletteEntry>((_, _) => BuildPaletteEntry());
        // Each field of the style form shows through its row, built in BuildStyleFieldRow.
        StyleFieldList.ItemTemplate = new FuncDataTemplate<StyleField>((_, _) => BuildStyleFieldRow());
        // The live reload looks at the data file once every ReloadInterval.
        reloadTimer = new DispatcherTimer(ReloadInterval, DispatcherPriority.Background, OnReloadTimer);
        // Each part of the view wires its own controls; the model is taken in as the data context
        // arrives, and the keys are seen before the focused control takes them.
        InitializeRibbon();
        InitializeTabs();
        InitializeStyles();
        InitializePalette();
        InitializeChapters();
        InitializePages();
        InitializeDrag();
        InitializeFileDrop();
        InitializeTyping();
        InitializeZoomSlider();
        InitializeToolboxPlace();
        DataContextChanged += OnDataContextChanged;
        // The window the view sits in, whose focus the key handlers read.
        AttachedToVisualTree += (_, _) => topLevel = TopLevel.GetTopLevel(this)!;
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    #endregion

    /// <summary>
    /// The item argument is unused; the bindings resolve against each checkbox's data context.
    /// </summary>
    private static readonly FuncDataTemplate<object> StyleFlagItemTemplate = new((_, _) => CreateStyleFlagCheckBox());

    private static readonly FuncTemplate<Panel?> StyleFlagItemsPanel = new(CreateStyleFlagPanel);

    private static CheckBox CreateStyleFlagCheckBox()
    {
        var checkBox = new CheckBox();
        checkBox.Classes.Add("styleFlag");
        // The inherited class follows IsInherited, added while true and removed when false, for
        // styles to target.
        checkBox.BindClass("inherited", new Binding("IsInherited"), null);
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Value"));
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
        checkBox.Bind(ToolTip.TipProperty, new Binding("Hint"));
        checkBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        checkBox.Bind(AutomationProperties.HelpTextProperty, new Binding("Hint"));
        return checkBox;
    }

    private static Panel? CreateStyleFlagPanel()
    {
        var panel = new StackPanel();
        // Set at template priority rather than as a local value, so a Spacing assigned locally
        // later still wins.
        panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
        return panel;
    }
}
