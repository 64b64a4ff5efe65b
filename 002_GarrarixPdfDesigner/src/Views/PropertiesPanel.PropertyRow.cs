/*
 * Builds the control for one row of the properties panel. Every binding here has no explicit
 * source, so it reads the row item the control gets as its DataContext. IsChoice and IsFreeText
 * pick which editor is visible: a combo box over Options, or a free-text editor. The free-text
 * editor is a text box placed between an optional colour swatch button and an optional
 * picture-pick button. A validation message appears under the row while HasError is true.
 */
namespace Garrarix.Pdf.Designer.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

public sealed partial class PropertiesPanel : UserControl
{
    /// <summary>
    /// Each call returns a new, unshared control tree, so the same builder can serve any number of
    /// row items.
    /// </summary>
    private Control BuildPropertyRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("108,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 8),
        };
        row.Classes.Add("propertyRow");
        row.Bind(ToolTip.TipProperty, new Binding("Description"));
        // When IsShown is false the whole row is hidden and takes no space in the panel's layout.
        row.Bind(Visual.IsVisibleProperty, new Binding("IsShown"));

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("propertyLabel");
        // BindClass adds the "set" class while IsSet is true and removes it when false, so styles
        // can target labels of set properties.
        label.BindClass("set", new Binding("IsSet"), null);
        row.Children.Add(label);

        var choices = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 0,
        };
        choices.Classes.Add("property");
        choices.Classes.Add("propertyValue");
        // The choice list and the text editor are both built; IsChoice and IsFreeText decide
        // which one shows.
        choices.Bind(Visual.IsVisibleProperty, new Binding("IsChoice"));
        choices.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        choices.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedOption"));
        choices.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        row.Children.Add(choices);

        // Columns hold the swatch (column 0 by default), the text box and the pick button; a
        // hidden button's Auto column takes no width, so the text box fills the rest.
        var editor = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        editor.Classes.Add("propertyValue");
        editor.Bind(Visual.IsVisibleProperty, new Binding("IsFreeText"));
        row.Children.Add(editor);

        var swatchButton = new Button();
        swatchButton.Classes.Add("swatchButton");
        swatchButton.Bind(Visual.IsVisibleProperty, new Binding("IsColor"));
        // OnColorSwatchClick is one handler shared by every row built here, registered for both
        // the direct and the bubbling route.
        swatchButton.AddHandler(Button.ClickEvent, OnColorSwatchClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(swatchButton, "Pick a colour");
        swatchButton.Bind(AutomationProperties.NameProperty, new Binding("Name") { StringFormat = "Pick a colour for {0}" });

        var swatch = new Border { Margin = new Thickness(0, 0, 0, 0) };
        swatch.Classes.Add("swatch");
        // The swatch redraws whenever Value changes, and Value changes from the text box only on
        // lost focus, so a typed colour shows once the box is left.
        swatch.Bind(Border.BackgroundProperty, new Binding("Value") { Converter = ColorText.ToBrush });
        swatchButton.Content = swatch;
        editor.Children.Add(swatchButton);

        var valueBox = new TextBox { MinWidth = 0 };
        Grid.SetColumn(valueBox, 1);
        valueBox.Classes.Add("property");
        valueBox.BindClass("error", new Binding("HasError"), null);
        // Pushing on LostFocus writes Value once per edit rather than on every keystroke.
        valueBox.Bind(TextBox.TextProperty, new Binding("Value") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
        valueBox.Bind(TextBox.WatermarkProperty, new Binding("Watermark"));
        valueBox.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        // The current error text is also exposed to assistive technology as help text.
        valueBox.Bind(AutomationProperties.HelpTextProperty, new Binding("Error"));
        editor.Children.Add(valueBox);

        var pickButton = new Button();
        Grid.SetColumn(pickButton, 2);
        pickButton.Classes.Add("pickButton");
        pickButton.Bind(Visual.IsVisibleProperty, new Binding("IsPictureSource"));
        pickButton.AddHandler(Button.ClickEvent, OnPictureSourceClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(pickButton, "Choose one of the template's pictures, or a picture from the folder \"assets\" next to it (Ctrl+Alt+P)");
        AutomationProperties.SetName(pickButton, "Pick a picture");

        var icon = new PathIcon();
        // If the resource is missing or not a Geometry, the cast yields null and the button shows
        // no icon.
        icon.Data = this.FindResource("IconGroupImages") as Geometry;
        icon.Width = 14;
        icon.Height = 14;
        pickButton.Content = icon;
        editor.Children.Add(pickButton);

        var error = new TextBlock { Margin = new Thickness(0, 3, 0, 0) };
        error.Classes.Add("fieldError");
        error.Bind(TextBlock.TextProperty, new Binding("Error"));
        // This uses the same HasError flag that puts the "error" class on the text box, so the
        // message and the box styling appear and clear together.
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        row.Children.Add(error);

        return row;
    }
}
