/*
 * Builds the item controls that the main view's templates create in code: a read-only header for a
 * linked style sheet, and one tab per open document along with the horizontal panel that holds the
 * tabs. Each builder takes an item and a name scope. Its controls read their values through
 * bindings on property names such as Title or IsModified, resolved against the data context, not
 * from the item argument. Buttons are registered in the given scope under their control names, so
 * each built item can look them up by name.
 */
using Garrarix.Pdf.Designer.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

#nullable disable
namespace Garrarix.Pdf.Designer.Views;
public sealed partial class MainView : UserControl
{
    private Control BuildLinkedSheetHeader(object item, INameScope scope)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6
        };
        // The title is trimmed with an ellipsis, so the tooltip carries the full DocumentTitle.
        grid.Bind(ToolTip.TipProperty, new Binding("DocumentTitle"));

        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Classes.Add("small");
        // For a DocumentTitle of "Base.css", this shows "From Base.css (read-only)".
        title.Bind(TextBlock.TextProperty, new Binding("DocumentTitle") { StringFormat = "From {0} (read-only)" });
        grid.Children.Add(title);

        var goToLinkedSheetButton = new Button
        {
            Content = "Show link",
            Name = "GoToLinkedSheetButton"
        };
        Grid.SetColumn(goToLinkedSheetButton, 1);
        goToLinkedSheetButton.Classes.Add("tool");
        goToLinkedSheetButton.Classes.Add("small");
        // The registered key matches the button's Name. A name can be registered only once per
        // scope, so each built header needs its own scope.
        scope.Register("GoToLinkedSheetButton", goToLinkedSheetButton);
        ToolTip.SetTip(goToLinkedSheetButton, "Selects the link to this style sheet in the source. Open the file itself to change its rules.");
        // The visible text is always the generic "Show link", so the screen-reader name comes from
        // IncludeDisplayName instead.
        goToLinkedSheetButton.Bind(AutomationProperties.NameProperty, new Binding("IncludeDisplayName"));
        grid.Children.Add(goToLinkedSheetButton);

        return grid;
    }

    private static Panel BuildDocumentTabsPanel()
    {
        var panel = new StackPanel();
        // Template priority outranks ordinary style setters but loses to local values, so a caller
        // can still override orientation and spacing directly.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
        return panel;
    }

    private Control BuildDocumentTab(object item, INameScope scope)
    {
        var header = new DocumentTabHeader();
        header.Classes.Add("docTab");
        // The "active" class, IsSelected and IsTabStop all follow IsActive. Only the active tab is
        // a keyboard tab stop, so Tab enters the strip once rather than visiting every document.
        header.BindClass("active", new Binding("IsActive"), null);
        header.BindClass("modified", new Binding("IsModified"), null);
        header.Bind(DocumentTabHeader.IsSelectedProperty, new Binding("IsActive"));
        header.Bind(InputElement.IsTabStopProperty, new Binding("IsActive"));
        header.Bind(ToolTip.TipProperty, new Binding("Tip"));
        header.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        header.Child = content;

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 220,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Classes.Add("docTabTitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        content.Children.Add(title);

        var hint = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 120,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        hint.Classes.Add("docTabHint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        // The hint is shown only when HasHint is true.
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        content.Children.Add(hint);

        // The dirty dot and the close button overlap in this fixed 18×18 cell, so the tab keeps
        // the same width whether or not the document is modified.
        var markerPanel = new Panel
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(markerPanel);

        var dirtyDot = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        dirtyDot.Classes.Add("dirtyDot");
        dirtyDot.Bind(Visual.IsVisibleProperty, new Binding("IsModified"));
        markerPanel.Children.Add(dirtyDot);

        var closeTabButton = new Button
        {
            Name = "CloseTabButton",
            Padding = new Thickness(3),
            IsTabStop = false
        };
        closeTabButton.Classes.Add("tool");
        closeTabButton.Classes.Add("icon");
        closeTabButton.Classes.Add("docTabClose");
        scope.Register("CloseTabButton", closeTabButton);
        ToolTip.SetTip(closeTabButton, MainViewModel.CloseTabTip);
        AutomationProperties.SetName(closeTabButton, "Close the tab");

        var closeIcon = new PathIcon
        {
            Width = 10,
            Height = 10
        };
        closeIcon.Classes.Add("tool");
        // The "as" cast yields null if the IconClose resource is not a Geometry, which leaves the
        // icon empty.
        closeIcon.Data = this.FindResource("IconClose") as Geometry;
        closeTabButton.Content = closeIcon;
        markerPanel.Children.Add(closeTabButton);

        return header;
    }
}
