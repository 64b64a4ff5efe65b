/*
 * Builds, in code, the row template and wrapping panel for a list of style items. Each row's parts
 * take their values from bindings to the item's properties, such as Name, Detail, PreviewColor,
 * IsReadOnly and IsSelectionStyle, so the control tree holds no item state. The right-hand column
 * shows a check icon only on the item that is the selection's style.
 */
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;

using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Messaging;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// The factory ignores both of its arguments and builds a new row on each call, so data reaches
    /// the row only through the bindings inside.
    /// </summary>
    private static readonly IDataTemplate StyleItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildStyleItem());

    private static readonly ITemplate<Panel?> StyleItemsPanel =
        new FuncTemplate<Panel?>(BuildStyleItemsPanel);

    private static Control BuildStyleItem()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Background = Brushes.Transparent
        };
        // Tooltip and accessible name both come from Description, so one property serves both.
        row.Bind(ToolTip.TipProperty, new Binding("Description"));
        row.Bind(AutomationProperties.NameProperty, new Binding("Description"));

        var texts = new StackPanel { Spacing = 1 };
        row.Children.Add(texts);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        texts.Children.Add(header);

        var swatch = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("PreviewColor") { Converter = ColorText.ToBrush });
        // The swatch is hidden when PreviewColor is null or empty, leaving the name flush left.
        swatch.Bind(Visual.IsVisibleProperty, new Binding("PreviewColor") { Converter = StringConverters.IsNotNullOrEmpty });
        header.Children.Add(swatch);

        var preview = new TextBlock();
        preview.Classes.Add("stylePreview");
        // These classes are switched on and off by the bound flags; a null anchor ties them to the
        // control itself.
        preview.BindClass("bold", new Binding("PreviewBold"), null);
        preview.BindClass("italic", new Binding("PreviewItalic"), null);
        preview.Bind(TextBlock.TextProperty, new Binding("Name"));
        preview.Bind(TextBlock.FontSizeProperty, new Binding("PreviewSize"));
        preview.Bind(TextBlock.FontFamilyProperty, new Binding("PreviewFamily"));
        // The text colour takes PreviewColor through a separate converter from the swatch, which
        // uses ToBrush.
        preview.Bind(TextBlock.ForegroundProperty, new Binding("PreviewColor") { Converter = ColorText.ToReadableInk });
        preview.TextTrimming = TextTrimming.CharacterEllipsis;
        header.Children.Add(preview);

        var readOnly = new TextBlock();
        readOnly.Classes.Add("muted");
        readOnly.Classes.Add("small");
        readOnly.Text = "read-only";
        readOnly.VerticalAlignment = VerticalAlignment.Center;
        readOnly.Bind(Visual.IsVisibleProperty, new Binding("IsReadOnly"));
        header.Children.Add(readOnly);

        var summary = new TextBlock();
        summary.Classes.Add("muted");
        summary.Classes.Add("small");
        summary.Bind(TextBlock.TextProperty, new Binding("Detail"));
        summary.TextTrimming = TextTrimming.CharacterEllipsis;
        texts.Children.Add(summary);

        var current = new PathIcon();
        // Column 1 is Auto, so the icon keeps its size and the texts take the rest.
        Grid.SetColumn(current, 1);
        current.Classes.Add("tool");
        current.Width = 12;
        current.Height = 12;
        current.Margin = new Thickness(6, 0, 0, 0);
        // The icon geometry follows the IconSuccess resource lookup and updates if that resource
        // changes.
        current.Bind(PathIcon.DataProperty, current.GetResourceObservable("IconSuccess"));
        current.Bind(Visual.IsVisibleProperty, new Binding("IsSelectionStyle"));
        ToolTip.SetTip(current, "The style of the selection");
        AutomationProperties.SetName(current, "The style of the selection");
        row.Children.Add(current);

        return row;
    }

    private static Panel BuildStyleItemsPanel()
    {
        // Rows flow left to right and wrap, 8 apart across and 4 between lines.
        return new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 4
        };
    }
}
