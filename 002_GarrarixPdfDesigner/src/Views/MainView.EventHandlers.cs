/*
 * Routes the view's UI events to layout helpers defined elsewhere in this class and to commands on
 * the view model held in `model`, and declares the shared timings, step lists and styled
 * properties those helpers use. Most size handlers act only when the width changes, and then refit
 * the bars, panels or extents. Many handlers reach the view model with `model?.`, so they do
 * nothing until `Attach` has been given a `MainViewModel`. Pointer presses on the dialog layers
 * cancel a dialog only when the press lands on the layer itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    public static readonly TimeSpan ReloadInterval = TimeSpan.FromSeconds(1);

    public static readonly TimeSpan ToastTime = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Five toolbar step names in a fixed order, exposed as a read-only list so consumers can index
    /// and enumerate them but not change them.
    /// </summary>
    internal static readonly IReadOnlyList<string> ToolbarSteps = new[]
    {
        "brand", "compact", "tight", "narrow", "minimal"
    };

    /// <summary>
    /// Ten status bar step names in a fixed order; "compact", "tight" and "narrow" appear here as
    /// well as in the toolbar list.
    /// </summary>
    internal static readonly IReadOnlyList<string> StatusBarSteps = new[]
    {
        "version", "toggles", "kind", "section", "save", "words", "problems",
        "compact", "tight", "narrow"
    };

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The `as` cast yields null when the new DataContext is cleared or is not a
        // `MainViewModel`, so `Attach` also receives null in those cases.
        Attach(DataContext as MainViewModel);
    }

    private void OnOutlineSplitterDragCompleted(object? sender, VectorEventArgs e)
    {
        SaveWidths();
    }

    private void OnPropertiesSplitterDragCompleted(object? sender, VectorEventArgs e)
    {
        SaveWidths();
    }

    private void OnSideSplitterDragStarted(object? sender, VectorEventArgs e)
    {
        // Records the widths when a side-splitter drag begins; `OnSideSplitterDragCompleted` saves
        // them when it ends, so the two handlers bracket one drag.
        RememberWidths();
    }

    private void OnSideSplitterDragCompleted(object? sender, VectorEventArgs e)
    {
        SaveWidths();
    }

    private void OnToolbarSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Height-only resizes are ignored, so the bars are refitted only on horizontal changes.
        if (e.WidthChanged)
        {
            FitBars();
        }
    }

    private void OnStageSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            ApplyExtent();
        }
    }

    internal static readonly IReadOnlyList<string> MenuTitles = new[]
        { "_File", "_Edit", "_View", "_Insert", "F_ormat", "_Document", "_Help" };

    internal static readonly IReadOnlyList<int> GalleryStyles = new[] { 0, 1, 2, 3, 7 };

    private static readonly (string Action, string Label, string Icon)[] InsertButtons =
    {
        ("text", "Paragraph", "IconGroupText"),
        ("h1", "Heading", "IconHeading"),
        ("image", "Image", "IconGroupImages"),
        ("list", "List", "IconList"),
        ("page-break", "Page break", "IconPageBreak")
    };

    private void OnPropertiesHost(object? sender, SizeChangedEventArgs e)
    {
        // Unlike the other size handlers, this one runs on any size change and both refits the
        // bars and repositions the toasts.
        FitBars();
        PlaceToasts();
    }

    private void OnPageGotFocus(object? sender, GotFocusEventArgs e)
    {
        SetEditingPage(true);
    }

    private void OnPageLostFocus(object? sender, RoutedEventArgs e)
    {
        SetEditingPage(false);
    }

    private void OnStatusBarSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        PlaceToasts();
    }

    private void OnRightToastsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        PlaceToasts();
    }

    private double MenubarNaturalWidth()
    {
        // The menubar's natural width is the sum of two parts: the toolbar items and the trailing
        // toolbar group.
        return Responsive.NaturalWidth(ToolbarItems)
            + Responsive.NaturalWidth(ToolbarEnd);
    }

    private double StatusBarNaturalWidth()
    {
        // Sums eleven natural widths plus the sample-data toggle's right margin, which is added as
        // a separate term.
        return Responsive.NaturalWidth(SampleDataStatusToggle)
            + SampleDataStatusToggle.Margin.Right
            + Responsive.NaturalWidth(WordCountSlot)
            + Responsive.NaturalWidth(SaveStateSlot)
            + Responsive.NaturalWidth(ProblemsStatusSlot)
            + Responsive.NaturalWidth(SelectedKindSlot)
            + Responsive.NaturalWidth(SectionStatusSlot)
            + Responsive.NaturalWidth(PointerSlot)
            + Responsive.NaturalWidth(PageNavigationSlot)
            + Responsive.NaturalWidth(PlatformText)
            + Responsive.NaturalWidth(DesignerVersionText)
            + Responsive.NaturalWidth(LibraryVersionText);
    }

    private void OnOutlineSelectionChanged(object? sender, TappedEventArgs e)
    {
        // Navigates only when the tapped element, or its nearest `TreeViewItem` ancestor (the
        // `true` argument includes the element itself), is bound to the chapter that is currently
        // selected; taps that resolve to any other item do nothing.
        if (model?.SelectedChapter is { } chapter
            && (e.Source as Visual)?.FindAncestorOfType<TreeViewItem>(true)?.DataContext
                == chapter)
        {
            model.GoToChapter(chapter);
        }
    }

    private void OnOutlinePreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a plain Enter key navigates; Enter with any modifier passes through to the tree.
        if (e.Key == Key.Return && e.KeyModifiers == KeyModifiers.None
            && model?.SelectedChapter is { } chapter)
        {
            model.GoToChapter(chapter);
            // Marking the event handled stops the tree from processing the Enter key any further.
            e.Handled = true;
        }
    }

    private void OnLeftPanelTabsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            FitLeftPanelTabs();
        }
    }

    private void OnContentsLayerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses inside the dialog content have that content as their source, so only a press on
        // the bare backdrop cancels the dialog.
        if (e.Source == ContentsDialogLayer)
        {
            model?.CancelContentsDialogCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Registered with no explicit default, so the value is 0 until it is set.
    /// </summary>
    public static readonly StyledProperty<double> OutlineExtentProperty =
        AvaloniaProperty.Register<MainView, double>(nameof(OutlineExtent));

    public static readonly StyledProperty<double> SourceExtentProperty =
        AvaloniaProperty.Register<MainView, double>(nameof(SourceExtent));

    public static readonly StyledProperty<double> PropertiesExtentProperty =
        AvaloniaProperty.Register<MainView, double>(nameof(PropertiesExtent));

    /// <summary>
    /// The left panel has a single step, "iconTabs".
    /// </summary>
    internal static readonly IReadOnlyList<string> LeftPanelTabSteps = new[] { "iconTabs" };

    private double LeftPanelNaturalWidth()
    {
        return Responsive.NaturalWidth(LeftPanelTabs);
    }

    public static readonly TimeSpan TabHoverTime = TimeSpan.FromMilliseconds(450);

    /// <summary>
    /// Like the extent properties, the two weights are registered with no default and start at 0.
    /// </summary>
    public static readonly StyledProperty<double> ToolboxWeightProperty =
        AvaloniaProperty.Register<MainView, double>(nameof(ToolboxWeight));

    public static readonly StyledProperty<double> OutlineWeightProperty =
        AvaloniaProperty.Register<MainView, double>(nameof(OutlineWeight));

    public static readonly TimeSpan SessionSaveDelay = TimeSpan.FromSeconds(1);

    private void OnPageDragCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Losing capture for any reason ends the page drag, so the drag state is cleared even when
        // the pointer release is never seen.
        EndPageDrag();
    }

    private void OnPageStripSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            // The argument is false when the previous width was 0, as on the first layout pass,
            // and true for later resizes.
            UpdatePageStripRoom(e.PreviousSize.Width > 0);
        }
    }

    private void OnPageSetupLayerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Works like the contents layer, except that the event is not marked handled here.
        if (e.Source == PageSetupLayer)
        {
            model?.CancelPageSetupDialogCommand.Execute(null);
        }
    }

    private void OnRibbonItemSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Posting at Loaded priority defers the attach until the newly selected ribbon content has
        // been laid out.
        Dispatcher.UIThread.Post(AttachRibbonScroll, DispatcherPriority.Loaded);
    }

    private void OnRibbonPanelPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Other property changes on the panel are ignored; only a bounds change re-attaches the
        // scroll.
        if (e.Property == Visual.BoundsProperty)
        {
            AttachRibbonScroll();
        }
    }

    private void OnRibbonPanelItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateRibbonArrows();
    }

    private void OnRibbonScrollUp(object? sender, RoutedEventArgs e)
    {
        // -1 scrolls the ribbon up and +1 scrolls it down.
        ScrollRibbon(-1);
    }

    private void OnRibbonScrollDown(object? sender, RoutedEventArgs e)
    {
        ScrollRibbon(1);
    }

    private void OnLinkDone(object? sender, RoutedEventArgs e)
    {
        LinkButton.Flyout?.Hide();
    }

    private void OnLinkStepSelected(object? sender, RoutedEventArgs e)
    {
        LinkButton.Flyout?.Hide();
    }

    private void OnFontDone(object? sender, RoutedEventArgs e)
    {
        FontPickerButton.Flyout?.Hide();
    }

    private void OnFontSelectionDone(object? sender, RoutedEventArgs e)
    {
        FontPickerButton.Flyout?.Hide();
    }

    private void OnFontFamilyDoubleTapped(object? sender, TappedEventArgs e)
    {
        // If the command is absent or cannot execute, nothing runs and the picker stays open.
        if (UseFontButton.Command is { } command && command.CanExecute(null))
        {
            command.Execute(null);
            FontPickerButton.Flyout?.Hide();
        }
    }

    private void FocusLinkField()
    {
        // Opens the link flyout anchored on the link button itself.
        LinkButton.Flyout?.ShowAt(LinkButton);
    }

    private void OnTaskOpenItem(object? sender, RoutedEventArgs e)
    {
        // The item comes from the DataContext of the control that raised the event, so only
        // elements bound to a `LinkedSheetItem` open anything.
        if ((e.Source as Control)?.DataContext is LinkedSheetItem item)
        {
            model?.GoToLinkedSheetCommand.Execute(item);
            e.Handled = true;
        }
    }

    private void OnStyleGalleryTapped(object? sender, TappedEventArgs e)
    {
        model?.ApplySelectedStyleCommand.Execute(null);
    }

    private void OnStyleGalleryKeyDown(object? sender, KeyEventArgs e)
    {
        // The `== true` comparison also covers a null `model`, since a null result fails the test.
        if (e.Key == Key.Return && e.KeyModifiers == KeyModifiers.None
            && model?.ApplySelectedStyleCommand.CanExecute(null) == true)
        {
            model.ApplySelectedStyleCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnStyleNameKeyDown(object? sender, KeyEventArgs e)
    {
        // When no model is attached, `RunOnEnter` receives a null command.
        RunOnEnter(e, model?.NewStyleCommand);
    }

    private void OnStyleRenameKeyDown(object? sender, KeyEventArgs e)
    {
        RunOnEnter(e, model?.RenameStyleCommand);
    }

    private void OnStyleEditKeyDown(object? sender, KeyEventArgs e)
    {
        RunOnEnter(e, model?.ApplyStyleChangesCommand);
    }

    private void OnStyleFieldLostFocus(object? sender, RoutedEventArgs e)
    {
        if (e.Source is TextBox)
        {
            // The commit task is discarded rather than awaited, so focus leaves the field at once
            // while the commit continues.
            _ = model?.CommitStyleFieldsAsync();
        }
    }

    private void OnStyleChoiceField(object? sender, RoutedEventArgs e)
    {
        // Each guard returns early; the choices are shown only for a `DropDownButton` bound to a
        // `StyleField` with the `styleFieldChoices` class while a model is attached.
        if (e.Source is not DropDownButton combo) return;
        if (combo.DataContext is not StyleField field) return;
        if (!combo.Classes.Contains("styleFieldChoices")) return;
        if (model is not { } vm) return;

        ShowStyleFieldChoices(vm, combo, field);
        e.Handled = true;
    }

    private void OnCloseTableFlyout(object? sender, RoutedEventArgs e)
    {
        TableGridFlyout?.Hide();
    }

    private void OnTableFlyoutOpened(object? sender, EventArgs e)
    {
        // Each time the flyout opens, the grid highlight resets to 0 by 0.
        MarkTableGrid(0, 0);
    }

    private void OnTabChipClicked(object? sender, RoutedEventArgs e)
    {
        if (model is not { } vm) return;
        // Activation is started but not awaited; a click that `TabOf` cannot map to a tab is
        // ignored.
        if (TabOf(e.Source) is { } tab) _ = vm.ActivateTabAsync(tab);
    }

    private void OnTabZoneScrolled(object? sender, Avalonia.Controls.ScrollChangedEventArgs e)
    {
        UpdateTabOverflow();
    }

    private void OnTabZoneSized(object? sender, SizeChangedEventArgs e)
    {
        UpdateTabOverflow();
    }

    private void OnTabListClicked(object? sender, RoutedEventArgs e)
    {
        OpenTabListMenu();
    }

    private void OnNewTabClicked(object? sender, RoutedEventArgs e)
    {
        OpenNewTabMenu();
    }

    private void OnViewModeSwitchSized(object? sender, SizeChangedEventArgs e)
    {
        // `Classes.Set` both adds and removes the class, so widening past
        // `ViewSwitchLabelsMinWidth` brings the labels back.
        if (e.WidthChanged)
            ViewModeSwitch.Classes.Set("iconsOnly", e.NewSize.Width < ViewSwitchLabelsMinWidth);
    }

    private void OnCenterStackSized(object? sender, SizeChangedEventArgs e)
    {
        // Unlike most size handlers here, height changes also trigger a rearrange.
        if (e.WidthChanged || e.HeightChanged)
        {
            ArrangeCentre();
        }
    }

    /// <summary>
    /// Builds a command menu item. A null gesture leaves `InputGesture` null; any other gesture
    /// string is converted through `PlatformGesture`.
    /// </summary>
    internal static MenuItem Item(string header, ICommand command, object? parameter, string? gesture = null)
    {
        var item = new MenuItem { Header = header, Command = command, CommandParameter = parameter };
        item.InputGesture = gesture is null ? null : PlatformGesture(gesture);
        return item;
    }

    private void FocusSavePromptSave()
    {
        // Focusing with `NavigationMethod.Tab` treats the focus as keyboard navigation rather than
        // a pointer click.
        SavePromptSaveButton.Focus(NavigationMethod.Tab);
    }
}
