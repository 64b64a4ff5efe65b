/*
 * Builds, in code, the controls of a card that edits one table column: a heading with a remove
 * button, then labelled rows for the header, the cell value and the width. BuildColumnCard creates
 * each editor and hands it to BuildPropertyRow, which pairs it with a caption and a tooltip.
 * Neither method keeps state, so each call yields a fresh tree of controls. The controls read and
 * write their data only through bindings by property name, resolved against whatever data context
 * the card receives.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class PropertiesPanel : UserControl
{
    /// <summary>
    /// Builds the card that edits one column of a table: its header, the value of its cells and its width.
    /// </summary>
    private static Control BuildColumnCard()
    {
        // The icon's geometry comes from the "IconClose" resource through an observable, so it
        // follows that resource if it changes, such as on a theme switch, rather than being fixed
        // when the card is built.
        var removeIcon = new PathIcon
        {
            Width = 10,
            Height = 10,
        };
        removeIcon.Classes.Add("tool");
        removeIcon.Bind(PathIcon.DataProperty, removeIcon.GetResourceObservable("IconClose"));

        var removeButton = new Button
        {
            Padding = new Thickness(4),
            MinHeight = 22,
            MinWidth = 22,
            Content = removeIcon,
        };
        removeButton.Classes.Add("tool");
        removeButton.Classes.Add("icon");
        DockPanel.SetDock(removeButton, Dock.Right);
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        ToolTip.SetTip(removeButton, "Remove the column with its cells in every row");
        // The accessible name is bound apart from the fixed tooltip, so screen readers hear a name
        // supplied by the data context.
        removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveName"));

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        // The button must be added before the title: a DockPanel fills its leftover space with its
        // last child, so the button docks right and the title takes the rest.
        var heading = new DockPanel();
        heading.Children.Add(removeButton);
        heading.Children.Add(title);

        var header = new TextBox();
        header.Bind(InputElement.IsEnabledProperty, new Binding("CanEditHeader"));
        header.Bind(TextBox.WatermarkProperty, new Binding("HeaderWatermark"));
        // Text goes back to Header only when the box loses focus, not on each keystroke, so a
        // half-typed header never reaches the source; the value and width boxes work the same way.
        header.Bind(TextBox.TextProperty, new Binding("Header") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });

        // A prefix length of 0 lets suggestions open on an empty box, and Contains matches the
        // typed text anywhere in an entry of ItemFields, so "amount" would find "line.amount".
        var valueBox = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.Contains,
            MinimumPrefixLength = 0,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace"),
        };
        valueBox.Bind(InputElement.IsEnabledProperty, new Binding("CanEditValue"));
        valueBox.Bind(AutoCompleteBox.WatermarkProperty, new Binding("ValueWatermark"));
        valueBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("ItemFields"));
        valueBox.Bind(AutoCompleteBox.TextProperty, new Binding("Value") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });

        // Unlike the header and value boxes, whose watermarks are bound, this watermark is fixed.
        var widthBox = new TextBox
        {
            Watermark = "1fr",
        };
        widthBox.Bind(InputElement.IsEnabledProperty, new Binding("CanEditWidth"));
        widthBox.Bind(TextBox.TextProperty, new Binding("Width") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });

        var content = new StackPanel
        {
            Spacing = 6,
        };
        content.Children.Add(heading);
        content.Children.Add(BuildPropertyRow("Header", "The text of the header cell of the column.", header));
        content.Children.Add(BuildPropertyRow("Value", "The text of the cell in the first row, such as a field of each entry of the list: {line.amount}.", valueBox));
        content.Children.Add(BuildPropertyRow("Width", "The width of the column, such as 30mm, 2fr for twice the share of 1fr, or auto for the width of its content.", widthBox));

        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 8, 8),
            Child = content,
        };
        card.Classes.Add("columnCard");
        // The border brush is looked up the same way as the icon, so it tracks changes to the
        // "DividerBrush" resource.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("DividerBrush"));
        return card;
    }

    /// <summary>
    /// A labelled row of the card, with the label in the first column and the editor beside it.
    /// </summary>
    private static Grid BuildPropertyRow(string label, string tip, Control editor)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("108,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };
        row.Classes.Add("propertyRow");
        // The tip is set on the whole row, so hovering the caption or the editor shows it.
        ToolTip.SetTip(row, tip);

        var caption = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
        };
        caption.Classes.Add("propertyLabel");
        row.Children.Add(caption);

        editor.Classes.Add("property");
        editor.Classes.Add("propertyValue");
        // As a local value this outranks any minimum width from a style, letting the editor shrink
        // with the star column when the panel is narrow.
        editor.MinWidth = 0;
        // The editor carries the caption's text as its accessible name, so screen readers announce
        // it as, for example, "Width".
        AutomationProperties.SetName(editor, label);
        row.Children.Add(editor);
        return row;
    }
}
