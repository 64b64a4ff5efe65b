/*
 * Builds the canvas control's visual tree in code rather than XAML. The result is a two-by-two
 * grid holding the ruler corner, the two rulers and a panel. That panel stacks the scrolling page
 * list with two popup cards, one for quick insert and one for field completion. Each element that
 * must be found later is registered by name in a local NameScope, which is attached to the control
 * and completed only once the whole tree exists. Visibility, items, selection and texts mostly
 * come from bindings on the DataContext (ShowRulers, Pages, QuickInsert, FieldCompletion), and
 * brushes and shadows come from dynamic resources.
 */
using Garrarix.Pdf.Designer.ViewModels;
using global::Avalonia;
using global::Avalonia.Automation;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Media;
using global::Avalonia.Styling;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class DocumentCanvas : UserControl
{
	/// <summary>
	/// Each call replaces Content with a new tree. Every name used below goes into one local scope,
	/// which becomes visible on the control only at the end of the method.
	/// </summary>
	private void BuildLayout()
	{
		// Elements created in code have no XAML loader to register them, so each named element is
		// registered here by hand to make it findable by name.
		var nameScope = new NameScope();

		// The Auto row and column size to the 20-pixel rulers and corner, and the star cells give
		// the rest to the pages. Cell (0,0) holds the corner, (0,1) the top ruler, (1,0) the left
		// ruler and (1,1) the pages.
		var canvasGrid = new Grid
		{
			Name = "CanvasGrid",
			ColumnDefinitions = new ColumnDefinitions("Auto,*"),
			RowDefinitions = new RowDefinitions("Auto,*"),
		};
		nameScope.Register("CanvasGrid", canvasGrid);
		Content = canvasGrid;

		// Corner where both rulers meet; holds the movable zero point.
		var rulerCorner = new Border
		{
			Name = "RulerCorner",
			Width = 20d,
			Height = 20d,
			BorderThickness = new Thickness(0d, 0d, 1d, 1d),
			Cursor = new Cursor(StandardCursorType.Cross),
		};
		nameScope.Register("RulerCorner", rulerCorner);
		rulerCorner.Classes.Add("rulerCorner");
		Grid.SetRow(rulerCorner, 0);
		Grid.SetColumn(rulerCorner, 0);
		// The corner and both rulers bind ShowRulers, so hiding them leaves the Auto row and
		// column with no visible content and the pages take the whole grid.
		rulerCorner.Bind(Visual.IsVisibleProperty, new Binding("ShowRulers"));
		// A dynamic resource, unlike a one-time lookup, follows later changes to SurfaceBrush,
		// such as a theme switch.
		rulerCorner.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush"));
		rulerCorner.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("DividerBrush"));
		ToolTip.SetTip(rulerCorner, "Zero point: drag it onto the page to measure from there. Double-click puts it back in the corner of the page.");
		AutomationProperties.SetName(rulerCorner, "Zero point of the rulers");

		var zeroPointIcon = new PathIcon
		{
			Width = 11d,
			Height = 11d,
			Data = this.FindResource("IconZeroPoint") as Geometry ?? Application.Current?.FindResource("IconZeroPoint") as Geometry,
		};
		zeroPointIcon.Classes.Add("tool");
		zeroPointIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("MutedTextBrush"));
		rulerCorner.Child = zeroPointIcon;
		canvasGrid.Children.Add(rulerCorner);

		// Placed in the star column, so its scale lines up with the page area and not with the
		// corner.
		var topRuler = new RulerView
		{
			Name = "TopRuler",
			Orientation = Orientation.Horizontal,
		};
		nameScope.Register("TopRuler", topRuler);
		Grid.SetRow(topRuler, 0);
		Grid.SetColumn(topRuler, 1);
		topRuler.Bind(Visual.IsVisibleProperty, new Binding("ShowRulers"));
		ToolTip.SetTip(topRuler, "Drag down onto the page to add a guide. Drag a blue marker to change the left or right margin.");
		AutomationProperties.SetName(topRuler, "Horizontal ruler");
		canvasGrid.Children.Add(topRuler);

		var leftRuler = new RulerView
		{
			Name = "LeftRuler",
			Orientation = Orientation.Vertical,
		};
		nameScope.Register("LeftRuler", leftRuler);
		Grid.SetRow(leftRuler, 1);
		Grid.SetColumn(leftRuler, 0);
		leftRuler.Bind(Visual.IsVisibleProperty, new Binding("ShowRulers"));
		ToolTip.SetTip(leftRuler, "Drag right onto the page to add a guide. Drag a blue marker to change the top or bottom margin.");
		AutomationProperties.SetName(leftRuler, "Vertical ruler");
		canvasGrid.Children.Add(leftRuler);

		// The scroller and both popups share this one grid cell. No PlacementTarget is set on
		// either popup here, so the popups take this panel as their parent.
		var pagesPanel = new Panel { Name = "PagesPanel" };
		nameScope.Register("PagesPanel", pagesPanel);
		Grid.SetRow(pagesPanel, 1);
		Grid.SetColumn(pagesPanel, 1);
		canvasGrid.Children.Add(pagesPanel);

		var pageScroller = new ScrollViewer
		{
			Name = "PageScroller",
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		};
		nameScope.Register("PageScroller", pageScroller);
		pageScroller.Classes.Add("pages");
		pagesPanel.Children.Add(pageScroller);

		// The bottom margin of 72 is three times the 24 on the other sides, leaving room under the
		// last page. The page template ignores its arguments, so each view created by
		// CreatePageView gets its PageViewModel through the inherited DataContext.
		var pageList = new ItemsControl
		{
			Name = "PageList",
			Margin = new Thickness(24d, 24d, 24d, 72d),
			ItemsPanel = new FuncTemplate<Panel?>(CreatePagesItemsPanel),
			ItemTemplate = new FuncDataTemplate<PageViewModel>((_, _) => CreatePageView()),
		};
		nameScope.Register("PageList", pageList);
		pageList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Pages"));
		pageScroller.Content = pageList;

		// Quick insert card
		var quickInsertPopup = new Popup
		{
			Name = "QuickInsertPopup",
			Placement = PlacementMode.BottomEdgeAlignedLeft,
			VerticalOffset = 4d,
			IsLightDismissEnabled = false,
		};
		nameScope.Register("QuickInsertPopup", quickInsertPopup);
		// Light dismiss is off, so a click outside does not close the card by itself. Whether it
		// is open follows QuickInsert.IsOpen.
		quickInsertPopup.Bind(Popup.IsOpenProperty, new Binding("QuickInsert.IsOpen"));
		pagesPanel.Children.Add(quickInsertPopup);

		var quickInsertCard = new Border
		{
			Name = "QuickInsertCard",
			Padding = new Thickness(0d, 0d, 0d, 0d),
			Width = 300d,
		};
		nameScope.Register("QuickInsertCard", quickInsertCard);
		quickInsertCard.Classes.Add("card");
		quickInsertCard.Bind(Border.BoxShadowProperty, new DynamicResourceExtension("ShadowLarge"));
		quickInsertPopup.Child = quickInsertCard;

		// A DockPanel fills its last child into the space left over. For that reason the list is
		// added after the top row and the bottom announcer, so the list gets whatever height
		// remains.
		var quickInsertLayout = new DockPanel();
		quickInsertCard.Child = quickInsertLayout;

		var quickInsertTop = new DockPanel { Margin = new Thickness(14d, 10d, 14d, 2d) };
		DockPanel.SetDock(quickInsertTop, Dock.Top);
		quickInsertLayout.Children.Add(quickInsertTop);

		var quickInsertHint = new TextBlock
		{
			Text = "Enter inserts, Esc keeps the text",
			VerticalAlignment = VerticalAlignment.Center,
		};
		quickInsertHint.Classes.Add("muted");
		quickInsertHint.Classes.Add("small");
		// The hint is docked right before the header is added, so the header takes the remaining
		// left space. A long HeaderText is then cut with an ellipsis instead of pushing the hint
		// out.
		DockPanel.SetDock(quickInsertHint, Dock.Right);
		quickInsertTop.Children.Add(quickInsertHint);

		var quickInsertHeader = new TextBlock
		{
			Name = "QuickInsertHeader",
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
			Margin = new Thickness(0d, 0d, 8d, 0d),
		};
		nameScope.Register("QuickInsertHeader", quickInsertHeader);
		quickInsertHeader.Classes.Add("panelTitle");
		quickInsertHeader.Bind(TextBlock.TextProperty, new Binding("QuickInsert.HeaderText"));
		quickInsertTop.Children.Add(quickInsertHeader);

		var quickInsertAnnouncer = new TextBlock { Name = "QuickInsertAnnouncer" };
		nameScope.Register("QuickInsertAnnouncer", quickInsertAnnouncer);
		DockPanel.SetDock(quickInsertAnnouncer, Dock.Bottom);
		quickInsertAnnouncer.Classes.Add("announcer");
		quickInsertAnnouncer.Bind(TextBlock.TextProperty, new Binding("QuickInsert.Announcement"));
		quickInsertAnnouncer.Bind(AutomationProperties.NameProperty, new Binding("QuickInsert.Announcement"));
		// The announcement is mirrored into the automation name with a polite live setting, so a
		// screen reader speaks each change after its current speech instead of cutting it off.
		AutomationProperties.SetLiveSetting(quickInsertAnnouncer, AutomationLiveSetting.Polite);
		quickInsertLayout.Children.Add(quickInsertAnnouncer);

		var quickInsertList = new ListBox
		{
			Name = "QuickInsertList",
			MaxHeight = 320d,
			Focusable = false,
			ItemTemplate = new FuncDataTemplate<QuickInsertItem>((_, _) => BuildElementRow()),
		};
		nameScope.Register("QuickInsertList", quickInsertList);
		quickInsertList.Classes.Add("quickInsert");
		quickInsertList.Bind(ItemsControl.ItemsSourceProperty, new Binding("QuickInsert.Results"));
		// Selection is bound both ways, so moving the view model's SelectedItem highlights a row,
		// and clicking a row updates the view model.
		quickInsertList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("QuickInsert.SelectedItem"));
		// With horizontal scrolling disabled, rows are measured at the list's width, so long
		// titles cannot widen the 300-pixel card.
		ScrollViewer.SetHorizontalScrollBarVisibility(quickInsertList, ScrollBarVisibility.Disabled);
		AutomationProperties.SetName(quickInsertList, "Quick insert");
		// Each item gets its Title as its automation name, so a screen reader reads the title
		// rather than the item's type name.
		quickInsertList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
		{
			Setters =
			{
				new Setter(InputElement.FocusableProperty, false),
				new Setter(AutomationProperties.NameProperty, new Binding("Title")),
			},
		});
		quickInsertLayout.Children.Add(quickInsertList);

		// Field completion card
		var fieldCompletionPopup = new Popup
		{
			Name = "FieldCompletionPopup",
			Placement = PlacementMode.BottomEdgeAlignedLeft,
			VerticalOffset = 4d,
			IsLightDismissEnabled = false,
		};
		nameScope.Register("FieldCompletionPopup", fieldCompletionPopup);
		// The field card repeats the quick insert layout at a width of 320. It differs in a fixed
		// FIELDS title, a no-match line and item names taken from Path.
		fieldCompletionPopup.Bind(Popup.IsOpenProperty, new Binding("FieldCompletion.IsOpen"));
		pagesPanel.Children.Add(fieldCompletionPopup);

		var fieldCompletionCard = new Border
		{
			Name = "FieldCompletionCard",
			Padding = new Thickness(0d, 0d, 0d, 0d),
			Width = 320d,
		};
		nameScope.Register("FieldCompletionCard", fieldCompletionCard);
		fieldCompletionCard.Classes.Add("card");
		fieldCompletionCard.Bind(Border.BoxShadowProperty, new DynamicResourceExtension("ShadowLarge"));
		fieldCompletionPopup.Child = fieldCompletionCard;

		var fieldCompletionLayout = new DockPanel();
		fieldCompletionCard.Child = fieldCompletionLayout;

		var fieldCompletionTop = new DockPanel { Margin = new Thickness(14d, 10d, 14d, 2d) };
		DockPanel.SetDock(fieldCompletionTop, Dock.Top);
		fieldCompletionLayout.Children.Add(fieldCompletionTop);

		var fieldCompletionHint = new TextBlock
		{
			Text = "Enter inserts, Esc keeps the text",
			VerticalAlignment = VerticalAlignment.Center,
		};
		fieldCompletionHint.Classes.Add("muted");
		fieldCompletionHint.Classes.Add("small");
		DockPanel.SetDock(fieldCompletionHint, Dock.Right);
		fieldCompletionTop.Children.Add(fieldCompletionHint);

		var fieldCompletionTitle = new TextBlock
		{
			Text = "FIELDS",
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0d, 0d, 8d, 0d),
		};
		fieldCompletionTitle.Classes.Add("panelTitle");
		// Unlike the quick insert header, this title is fixed text with no name and no binding.
		fieldCompletionTop.Children.Add(fieldCompletionTitle);

		// This text sits under the title and shows only while FieldCompletion.HasNoMatch is true.
		var fieldCompletionEmpty = new TextBlock
		{
			Name = "FieldCompletionEmpty",
			Margin = new Thickness(14d, 6d, 14d, 10d),
			TextWrapping = TextWrapping.Wrap,
		};
		nameScope.Register("FieldCompletionEmpty", fieldCompletionEmpty);
		// Docked Top after the top row, it stacks under the title. When HasNoMatch is false it is
		// hidden, and the list moves up into its space.
		DockPanel.SetDock(fieldCompletionEmpty, Dock.Top);
		fieldCompletionEmpty.Classes.Add("muted");
		fieldCompletionEmpty.Classes.Add("small");
		fieldCompletionEmpty.Bind(TextBlock.TextProperty, new Binding("FieldCompletion.NoMatchText"));
		fieldCompletionEmpty.Bind(Visual.IsVisibleProperty, new Binding("FieldCompletion.HasNoMatch"));
		fieldCompletionLayout.Children.Add(fieldCompletionEmpty);

		var fieldCompletionAnnouncer = new TextBlock { Name = "FieldCompletionAnnouncer" };
		nameScope.Register("FieldCompletionAnnouncer", fieldCompletionAnnouncer);
		DockPanel.SetDock(fieldCompletionAnnouncer, Dock.Bottom);
		fieldCompletionAnnouncer.Classes.Add("announcer");
		fieldCompletionAnnouncer.Bind(TextBlock.TextProperty, new Binding("FieldCompletion.Announcement"));
		fieldCompletionAnnouncer.Bind(AutomationProperties.NameProperty, new Binding("FieldCompletion.Announcement"));
		AutomationProperties.SetLiveSetting(fieldCompletionAnnouncer, AutomationLiveSetting.Polite);
		// Docked Bottom before the list is added, so the list fills the space between the no-match
		// line and this announcer.
		fieldCompletionLayout.Children.Add(fieldCompletionAnnouncer);

		var fieldCompletionList = new ListBox
		{
			Name = "FieldCompletionList",
			MaxHeight = 320d,
			Focusable = false,
			ItemTemplate = new FuncDataTemplate<FieldChoice>((_, _) => BuildFieldRow()),
		};
		nameScope.Register("FieldCompletionList", fieldCompletionList);
		// Reuses the quickInsert style class, so both lists share the same look.
		fieldCompletionList.Classes.Add("quickInsert");
		fieldCompletionList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FieldCompletion.Results"));
		fieldCompletionList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("FieldCompletion.SelectedItem"));
		ScrollViewer.SetHorizontalScrollBarVisibility(fieldCompletionList, ScrollBarVisibility.Disabled);
		AutomationProperties.SetName(fieldCompletionList, "Fields");
		// Items here are named by Path, the field's path, much as quick insert items are named by
		// Title.
		fieldCompletionList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
		{
			Setters =
			{
				new Setter(InputElement.FocusableProperty, false),
				new Setter(AutomationProperties.NameProperty, new Binding("Path")),
			},
		});
		fieldCompletionLayout.Children.Add(fieldCompletionList);

		// The scope is attached and completed only after every element above is registered, so
		// name lookups on this control see the full set.
		NameScope.SetNameScope(this, nameScope);
		nameScope.Complete();
	}
}
