/*
 * Builds, from code, one row of the style form as a two-row grid: the label, a value area and a
 * choices button on top, with an error line below. Every binding uses a relative path and no
 * explicit source, so each one resolves against whatever DataContext the returned row inherits.
 * That context must supply Label, Value, IsColor, HasError, Error, Placeholder, Hint, HasChoices
 * and ChoicesName.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Builds one row of the style form: the property's label, a colour swatch, the value box, the button that offers the
    /// valid values and the error line under them.
    /// </summary>
    private static Control BuildStyleFieldRow()
    {
        // The label column is fixed at 96 pixels, the value column takes the remaining width, and
        // the button column sizes to its content; the second row holds only the error text.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("96,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 4,
        };

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 4, 0),
        };
        label.Classes.Add("small");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        row.Children.Add(label);

        // A nested grid lets the swatch take its natural width and the box the rest; when IsColor
        // is false the hidden swatch gives the box the full width.
        var valueGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };
        Grid.SetColumn(valueGrid, 1);
        row.Children.Add(valueGrid);

        var swatch = new Border();
        swatch.Classes.Add("swatch");
        swatch.Bind(Visual.IsVisibleProperty, new Binding("IsColor"));
        // The swatch reads the same Value text the box edits, passed through ColorText.ToBrush, so
        // typing a value updates its colour.
        swatch.Bind(Border.BackgroundProperty, new Binding("Value") { Converter = ColorText.ToBrush });
        valueGrid.Children.Add(swatch);

        // MinWidth 0 lets the box shrink to whatever the star column leaves.
        var valueBox = new TextBox
        {
            MinWidth = 0,
        };
        Grid.SetColumn(valueBox, 1);
        valueBox.Classes.Add("property");
        valueBox.Classes.Add("styleField");
        // The "error" class is present only while HasError is true, so styles can mark the box.
        valueBox.BindClass("error", new Binding("HasError"), null);
        valueBox.Bind(TextBox.TextProperty, new Binding("Value"));
        valueBox.Bind(TextBox.WatermarkProperty, new Binding("Placeholder"));
        valueBox.Bind(ToolTip.TipProperty, new Binding("Hint"));
        valueBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        // Screen readers get the current error message as the box's help text.
        valueBox.Bind(AutomationProperties.HelpTextProperty, new Binding("Error"));
        valueGrid.Children.Add(valueBox);

        var choicesButton = new DropDownButton
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            Width = PageDragScrollEdge,
            Padding = new Thickness(0),
        };
        Grid.SetColumn(choicesButton, 2);
        choicesButton.Classes.Add("tool");
        choicesButton.Classes.Add("styleFieldChoices");
        choicesButton.Bind(Visual.IsVisibleProperty, new Binding("HasChoices"));
        ToolTip.SetTip(choicesButton, "Pick a value");
        choicesButton.Bind(AutomationProperties.NameProperty, new Binding("ChoicesName"));
        row.Children.Add(choicesButton);

        var errorText = new TextBlock
        {
            Margin = new Thickness(0, 2, 0, 0),
        };
        // Placed under the value column and spanning the button column, the error aligns with the
        // input rather than the label.
        Grid.SetRow(errorText, 1);
        Grid.SetColumn(errorText, 1);
        Grid.SetColumnSpan(errorText, 2);
        errorText.Classes.Add("fieldError");
        errorText.Bind(TextBlock.TextProperty, new Binding("Error"));
        errorText.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        row.Children.Add(errorText);

        return row;
    }
}
