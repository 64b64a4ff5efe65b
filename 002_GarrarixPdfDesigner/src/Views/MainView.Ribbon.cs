using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

// The ribbon's wiring: its galleries, its flyout menus, the font picker, and its scrolling
// and collapsing.
public sealed partial class MainView
{
	private void InitializeRibbon()
	{
		// The tap handlers also run for taps a header has already marked handled; without
		// handledEventsToo those taps would never reach them.
		Ribbon!.AddHandler(InputElement.TappedEvent, OnRibbonTabTapped, RoutingStrategies.Bubble, handledEventsToo: true);
		Ribbon!.AddHandler(InputElement.DoubleTappedEvent, OnRibbonTabDoubleTapped, RoutingStrategies.Bubble, handledEventsToo: true);

		// The selected tab's scroller is looked up again whenever the tab changes.
		Ribbon!.AddHandler(InputElement.PointerWheelChangedEvent, OnRibbonWheel, RoutingStrategies.Tunnel, handledEventsToo: false);
		// Posted at Loaded priority so the lookup runs after the newly selected tab's content is
		// in place, not while the selection is still changing.
		Ribbon!.SelectionChanged += (_, _) => Dispatcher.UIThread.Post(AttachRibbonScroll, DispatcherPriority.Loaded);

		// A change of the ribbon's size is looked at as well.
		Ribbon!.PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) AttachRibbonScroll(); };
		Ribbon!.Classes.CollectionChanged += (_, _) => UpdateRibbonArrows();
		RibbonScrollLeftButton.Click += (_, _) => ScrollRibbon(-1);
		RibbonScrollRightButton.Click += (_, _) => ScrollRibbon(1);

		// Applying or removing a link closes the link flyout.
		ApplyLinkButton.Click += (_, _) => LinkButton.Flyout?.Hide();
		RemoveLinkButton.Click += (_, _) => LinkButton.Flyout?.Hide();

		// Choosing a font, by the Use button, the list's double click, or the automatic item,
		// closes the picker.
		UseFontButton.Click += (_, _) => FontPickerButton.Flyout?.Hide();
		FontAutomaticButton.Click += (_, _) => FontPickerButton.Flyout?.Hide();
		FontList!.DoubleTapped += (_, _) =>
		{
			// The double click runs the Use button's own command, and the picker closes only when
			// that command could run.
			if (UseFontButton.Command is { } choose && choose.CanExecute(null))
			{
				choose.Execute(null);
				FontPickerButton.Flyout?.Hide();
			}
		};
		// Attaches the scroller of the tab selected at start, once the view has loaded.
		Dispatcher.UIThread.Post(AttachRibbonScroll, DispatcherPriority.Loaded);
	}

	/// <summary>Fills the menu bar with its top menus.</summary>
	private void AttachMenus(MainViewModel m)
	{
		MainMenu.ItemsSource = new object[] { InsertTopMenu(m), FormatMenu(m), DocumentMenu(m), HelpMenu(m) };
	}

	private void AttachRibbon(MainViewModel m)
	{
		AttachMenus(m);
		m.PropertyChanged += OnRibbonModelChanged;
		m.FindRequested += OnFindRequested;
		m.PicturePickerRequested += OnPicturePickerRequested;
		m.LinkEditorRequested += OnLinkEditorRequested;
		AttachTextColors(m);
		// Only a popup-based flyout gets the font refresh and the search box focus.
		if (FontPickerButton.Flyout is PopupFlyoutBase pickerFlyout)
		{
			// The picker refreshes its fonts as it opens, and its search box takes the focus.
			pickerFlyout.Opening += OnFontPickerOpening;
			pickerFlyout.Opened += OnFontPickerOpened;
		}

		InsertBlockButton.Flyout = Flyout(() => BlockItems(m));

		InsertFieldButton.Flyout = Flyout(() => FieldItems(m));
		// Each button gets its own flyout, with its items built separately from the same source.
		DataFieldButton.Flyout = Flyout(() => FieldItems(m));

		// After a flyout item is chosen, the keyboard returns to the text it was in.
		ResumeTypingAfterFlyout(InsertFieldButton);
		ResumeTypingAfterFlyout(DataFieldButton);
		RepeatButton.Flyout = Flyout(() => RepeatItems(m));
		ShowIfButton.Flyout = Flyout(() => ConditionItems(m));
		AttachTables(m);

		// Insert element's gallery is grouped by category.
		InsertElementButton.Flyout = Flyout(() => ElementGroups(m, m.InsertItemCommand, null));
		PageSizeButton.Flyout = Flyout(() => PageSizeItems(m));
		OrientationButton.Flyout = Flyout(() => OrientationItems(m));
		MarginsButton.Flyout = Flyout(() => MarginItems(m));
		ColumnsButton.Flyout = Flyout(() => ColumnItems(m));

		// Position and Wrap text take their items from the layout menus, built afresh each time.
		PositionButton.Flyout = Flyout(() => { var (position, _, _, enable) = LayoutMenus(m); enable(); return TakeItems(position); });
		WrapTextButton.Flyout = Flyout(() => { var (_, wrap, _, enable) = LayoutMenus(m); enable(); return TakeItems(wrap); });

		// The two galleries are built from the model's own data.
		BuildStyleGallery(m);
		BuildInsertButtons(m);
		RefreshRibbon();
	}

	// Clears what AttachRibbon listens to.
	private void DetachRibbon(MainViewModel m)
	{
		m.PropertyChanged -= OnRibbonModelChanged;
		m.FindRequested -= OnFindRequested;
		m.PicturePickerRequested -= OnPicturePickerRequested;
		m.LinkEditorRequested -= OnLinkEditorRequested;
		DetachTextColors(m);
		if (FontPickerButton.Flyout is PopupFlyoutBase pickerFlyout)
		{
			pickerFlyout.Opening -= OnFontPickerOpening;
			pickerFlyout.Opened -= OnFontPickerOpened;
		}
		HeaderRowToggle.Click -= OnHeaderRowToggleClick;
	}

	// The picker refreshes the current model's fonts as it opens.
	private void OnFontPickerOpening(object? sender, EventArgs e) => model?.PrepareFontPicker();

	// The picker's search box takes the focus once it is open.
	private void OnFontPickerOpened(object? sender, EventArgs e) => FontSearchBox!.Focus();


	// A find request opens the find bar.
	private void OnFindRequested(object? sender, EventArgs e) => OpenFind();

	// Choose picture: below the button in the ribbon, or below another visible picture
	// button, or at the canvas's centre as the fallback.
	private void OnPicturePickerRequested(object? sender, EventArgs e)
	{
		if (model is not { } m) return;
		if (ChoosePictureButton.IsEffectivelyVisible)
			LastPicturePicker = PicturePickerPanel.Open(ChoosePictureButton, m, PlacementMode.BottomEdgeAlignedLeft);
		else if (Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(this).OfType<Button>().FirstOrDefault(b => b.Classes.Contains("pickButton") && b.IsEffectivelyVisible) is { } trigger)
			LastPicturePicker = PicturePickerPanel.Open(trigger, m,
				PlacementMode.BottomEdgeAlignedRight);
		else
			LastPicturePicker = PicturePickerPanel.Open(Canvas!, m, PlacementMode.Center);
	}

	// The picker most recently opened.
	internal PicturePickerPanel? LastPicturePicker { get; private set; }


	// Moves a menu's items out of it, so that a flyout can show them.
	private static List<object> TakeItems(MenuItem menu)
	{
		var items = ((IEnumerable<object>)menu.ItemsSource!).ToList();
		// The menu drops its items, so they are held by the flyout alone once it takes them.
		menu.ItemsSource = null;
		return items;
	}

	// A menu flyout below its button, whose items are built again each time it opens.
	private static MenuFlyout Flyout(Func<List<object>> items)
	{
		var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };

		// The items go into the flyout's own collection, which its menu shows: a new ItemsSource set
		// once the menu is made would not reach it. Items that fail to build leave the flyout empty.
		void Fill()
		{
			flyout.Items.Clear();
			try { foreach (var item in items()) flyout.Items.Add(item); }
			catch (Exception ex) when (ex is not OutOfMemoryException) { flyout.Items.Clear(); }
		}
		// Built once up front so the flyout has items before its first opening, then rebuilt on
		// each opening so they follow the model's current state.
		Fill();
		flyout.Opening += (_, _) => Fill();
		return flyout;
	}

	// Paragraph styles gallery: one tile per style, sampled in the style's own font size and weight,
	// with the command for each tile.
	private void BuildStyleGallery(MainViewModel m)
	{
		StyleGallery!.Children.Clear();
		styleTiles.Clear();
		foreach (int style in GalleryStyles)
		{
			string name = MainViewModel.ParagraphStyles[style];
			var sample = new TextBlock { Classes = { "styleSample" }, Text = SampleText(style) };
			ApplyStylePreview(sample, style);
			var sampleTile = new ToggleButton
			{
				Classes = {
					"styleTile"
				},
				Name = "StyleTile" + style.ToString(CultureInfo.InvariantCulture),
				Content = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { sample, new TextBlock { Classes = { "styleName" }, Text = name } } },
				Command = m.SetParagraphStyleCommand,
				CommandParameter = style
			};
			ToolTip.SetTip(sampleTile, name + " (" + ShortcutText.For("Ctrl+Alt+" + style.ToString(CultureInfo.InvariantCulture)) + ")");
			AutomationProperties.SetName(sampleTile, "Paragraph style " + name);
			// A style number outside 0 to 8 falls to the heading form, so 9 gives "@h9".
			AttachStyleTile(m, sampleTile, StyleKeyOfParagraphStyle(style));
			StyleGallery.Children.Add(sampleTile);
			styleTiles.Add((sampleTile, style));
		}
	}

	// The style key of one style number: @normal for 0, @h1..@h6 for the headings, and
	// @quote and @caption for 7 and 8.
	internal static string StyleKeyOfParagraphStyle(int style) => style switch
	{
		0 => "@normal",
		7 => "@quote",
		8 => "@caption",
		_ => "@h" + style.ToString(CultureInfo.InvariantCulture)
	};

	// The text a tile's sample carries: quote marks for Quote, a figure label for Caption,
	// letters otherwise.
	private static string SampleText(int style) => style switch
	{
		0 => "Aa Bb",
		7 => "“Aa”",
		8 => "Fig. 1",
		_ => "Aa Bb"
	};

	// A sample's own formatting: the style's size, weight and slant.
	internal static void ApplyStylePreview(TextBlock sample, int style)
	{
		ArgumentNullException.ThrowIfNull(sample);
		(sample.FontSize, sample.FontWeight, sample.FontStyle) = style switch
		{
			1 => (18d, FontWeight.Bold, FontStyle.Normal),
			2 => (16d, FontWeight.Bold, FontStyle.Normal),
			3 => (14d, FontWeight.SemiBold, FontStyle.Normal),
			4 or 5 or 6 => (13d, FontWeight.SemiBold, FontStyle.Normal),
			7 => (13d, FontWeight.Normal, FontStyle.Italic),
			8 => (11d, FontWeight.Normal, FontStyle.Italic),
			_ => (13d, FontWeight.Normal, FontStyle.Normal)
		};
	}

	// The Insert tab's buttons: one per entry of InsertButtons, each putting its toolbox item in
	// by InsertItemCommand; a page break opens its kinds instead.
	private void BuildInsertButtons(MainViewModel m)
	{
		InsertElements!.Children.Clear();
		insertButtons.Clear();
		foreach (var (type, label, icon) in InsertButtons)
		{
			var item = ToolboxItemOf(m, type);
			// The page-break button has no command of its own; its kinds are chosen from its
			// flyout.
			bool pageBreak = type == "page-break"; var element = pageBreak
				? (Button)new DropDownButton
				{
					Flyout = Flyout(() => PageBreakItems(m))
				}
				: new Button { Command = m.InsertItemCommand };
			element.Classes.AddRange(["tool", "large"]);
			// The label "Text box" gives the name "InsertTextboxButton".
			element.Name = "Insert" + label.Replace(" ", "", StringComparison.Ordinal) + "Button";
			element.CommandParameter = item;
			element.Content = new StackPanel
			{
				Classes = {
					"large"
				},
				Children =
				{
					new PathIcon
					{
						Classes = {
							"large"
						},
						Data = Application.Current?.FindResource(icon) as Geometry
					},
					new TextBlock { Text = label }
				}
			};
			// A page break has fixed text, a button without an item shows its bare label, and a
			// "Table" with an empty description reads "Inserts a table at the selection".
			ToolTip.SetTip(element,
				pageBreak ? "Page break: the next page (Ctrl+Enter), a blank page, or the next right-hand or left-hand page" :
				item is null ? label :
				item.Description.Length > 0 ? label + ": " + item.Description : "Inserts a " + label.ToLowerInvariant() + " at the selection");
			insertButtons.Add(element);
			InsertElements.Children.Add(element);
		}
	}

	// The ribbon's state, the caret's paragraph style and what can be edited refresh the ribbon.
	private void OnRibbonModelChanged(object? sender, PropertyChangedEventArgs e)
	{
		OnTextColorModelChanged(e);
		// Collapsing or simplifying changes what is visible, so the arrows are rechecked.
		if (e.PropertyName is nameof(MainViewModel.IsRibbonCollapsed) or nameof(MainViewModel.IsRibbonSimplified)) UpdateRibbonArrows();
		if (e.PropertyName is nameof(MainViewModel.SelectedParagraphStyle) or nameof(MainViewModel.CanSetParagraphStyle)
			or nameof(MainViewModel.CanEdit) or nameof(MainViewModel.HasDocument)
			or nameof(MainViewModel.SelectedOutlineNode) or nameof(MainViewModel.Outline))
			RefreshRibbon();
	}

	// The style gallery marks the caret's style unless the selection carries a custom style;
	// the insert buttons and menus are live only while the document can be edited.
	private void RefreshRibbon()
	{
		if (model is not { } m) return;
		// With style 2 and key "@h2", or no key, tile 2 is checked; a key without a leading '@' is
		// a custom style and leaves every tile unchecked.
		foreach (var (tile, style) in styleTiles) tile.IsChecked = style == m.SelectedParagraphStyle && (m.SelectionStyleKey is not { } key || key.Length >= 1 && key[0] == '@');
		RefreshCustomStyleTiles();
		// A button whose type has no toolbox item has no parameter and stays disabled even while
		// editing is allowed.
		foreach (var button in insertButtons) button.IsEnabled = m.CanEdit && button.CommandParameter is not null;
		InsertBlockButton.IsEnabled = m.CanEdit;
		InsertFieldButton.IsEnabled = m.CanEdit;
		InsertElementButton.IsEnabled = m.CanEdit;
		DataFieldButton.IsEnabled = m.CanEdit;
		RepeatButton.IsEnabled = m.CanEdit;
		PaintTextColorBar();
	}

	// A wheel notch over the ribbon's own scroller moves the ribbon sideways by WheelStep,
	// while its content overflows.
	private void OnRibbonWheel(object? sender, PointerWheelEventArgs e)
	{
		// Without overflow the wheel is left unhandled for others. The 0.5 absorbs layout
		// rounding, so a 600.3 extent in a 600 viewport counts as fitting.
		if (ribbonScroll is not { } scroll || scroll.Extent.Width <= scroll.Viewport.Width + 0.5) return;
		// The handler tunnels, so it sees wheels meant for inner scrollers first; only a wheel
		// whose nearest ScrollViewer is the ribbon's own is taken.
		if (e.Source is not Avalonia.Visual source || source.FindAncestorOfType<ScrollViewer>(true) != scroll) return;
		// The dominant axis wins: Delta (0.2, -1) gives -1, a plain downward notch.
		double notches = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? e.Delta.X : e.Delta.Y;
		// Subtracting means a downward notch (-1) moves the content right by one WheelStep.
		ScrollRibbonTo(scroll, scroll.Offset.X - notches * WheelStep);
		e.Handled = true;
	}

	// Follows the selected tab's content: when it is a scroll viewer, its scrolling updates
	// the arrows.
	private void AttachRibbonScroll()
	{
		var scroll = Ribbon?.SelectedContent as ScrollViewer;
		// Bounds changes call this often, so handlers move only when the scroller itself changes;
		// otherwise the same viewer would collect duplicate subscriptions.
		if (scroll != ribbonScroll)
		{
			if (ribbonScroll is not null)
			{
				ribbonScroll.ScrollChanged -= OnRibbonScrollChanged;
				ribbonScroll.PropertyChanged -= OnRibbonScrollPropertyChanged;
			}
			ribbonScroll = scroll;
			if (scroll is not null)
			{
				scroll.ScrollChanged += OnRibbonScrollChanged;
				scroll.PropertyChanged += OnRibbonScrollPropertyChanged;
			}
		}
		// Runs even when the scroller is unchanged, because a size change alone can show or hide
		// an arrow.
		UpdateRibbonArrows();
	}

	// Scrolling, and a change of the viewer's extent or viewport, update the arrows.
	private void OnRibbonScrollChanged(object? sender, ScrollChangedEventArgs e) => UpdateRibbonArrows();

	private void OnRibbonScrollPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
	{
		if (e.Property == ScrollViewer.ExtentProperty || e.Property == ScrollViewer.ViewportProperty) UpdateRibbonArrows();
	}

	// An arrow shows only where scrolling that way reveals more, and only while the ribbon is expanded.
	private void UpdateRibbonArrows()
	{
		var scroll = ribbonScroll;
		// A collapsed ribbon, or a tab without a scroller, shows neither arrow.
		bool available = model is { IsRibbonCollapsed: false } && scroll is not null;
		bool before = available && scroll!.Offset.X > 0.5;
		// Offset 0, viewport 600, extent 900 gives no left arrow and a right arrow; the 0.5
		// margins hide arrows for sub-pixel leftovers.
		bool beyond = available && scroll!.Offset.X + scroll.Viewport.Width < scroll.Extent.Width - 0.5;
		RibbonScrollLeftButton.IsVisible = before;
		RibbonScrollRightButton.IsVisible = beyond;
	}

	// One press of an arrow moves the ribbon by three quarters of its visible width, at least 80,
	// in its direction.
	internal void ScrollRibbon(int direction)
	{
		if (ribbonScroll is not { } scroll) return;
		// A 400 viewport steps 300; an 80 viewport steps 80, because 60 falls under the floor.
		double step = Math.Max(80, scroll.Viewport.Width * 0.75);
		ScrollRibbonTo(scroll, scroll.Offset.X + (direction >= 0 ? step : -step));
	}

	// Scrolls the ribbon to x, kept within its extent.
	private static void ScrollRibbonTo(ScrollViewer scroll, double x)
		=> scroll.Offset = new Avalonia.Vector(Math.Clamp(x, 0, Math.Max(0, scroll.Extent.Width - scroll.Viewport.Width)), scroll.Offset.Y);

	// A tap on a tab's header while the ribbon is collapsed shows that tab, and notes when, so
	// that a double tap completing it does not collapse the ribbon again.
	private void OnRibbonTabTapped(object? sender, TappedEventArgs e)
	{
		if (model is not { IsRibbonCollapsed: true } || TabOf(e) is not { } tab) return;
		model.ShowRibbonTab(Ribbon!.IndexFromContainer(tab));
		// Zero means no pending expansion, and TickCount64 counts up from system start, so a real
		// stamp is not zero.
		ribbonExpandedByTap = Environment.TickCount64;
	}

	// A double tap on a tab's header collapses or expands the ribbon, unless it completes the
	// tap that just expanded it.
	private void OnRibbonTabDoubleTapped(object? sender, TappedEventArgs e)
	{
		if (model is not { } m || TabOf(e) is null) return;
		// Marked handled even when the toggle is skipped, so nothing else acts on this double tap.
		e.Handled = true;
		// A tap expanding at 1000 ms and a double tap at 1250 ms counts as one gesture if 250 is
		// within DoubleClickWindow.
		bool oneClickExpanded = ribbonExpandedByTap != 0 && Environment.TickCount64 - ribbonExpandedByTap <= DoubleClickWindow;
		// Cleared on every double tap, so only the first one after a tap expansion is ignored.
		ribbonExpandedByTap = 0;
		if (oneClickExpanded) return;
		m.IsRibbonCollapsed = !m.IsRibbonCollapsed;
	}

	// A tab header's TabItem, when the tap landed on one.
	private static TabItem? TabOf(RoutedEventArgs e) => e.Source is Avalonia.Visual v ? v.FindAncestorOfType<TabItem>(true) : null;
}
