/*
 * Builds the rows that list controls show for element types and data fields. Each row is a grid
 * with no data of its own. Its tooltip, texts and icon bind by property name to the DataContext it
 * is given, so one factory serves every item, provided the item exposes those property names.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using Avalonia.Input;
using AvaloniaEdit;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class DocumentCanvas : UserControl
    {
        private enum RulerDragKind { NewGuide, MoveGuide, Margin, Origin, Indent }

        // Row for an element type: icon and name, with the description as tooltip.
        internal static Control BuildElementRow()
        {
            // The fully transparent fill makes the whole row respond to the pointer, so the
            // tooltip also appears over empty space between the icon and the text.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            };
            row.Bind(ToolTip.TipProperty, new Binding("Description"));

            var icon = new PathIcon
            {
                Width = 14,
                Height = 14,
                Margin = new Avalonia.Thickness(0, 0, 10, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            icon.Classes.Add("tool");
            row.Children.Add(icon);
            // Binding to the resource observable lets the icon colour follow later theme changes
            // instead of keeping the brush found at creation.
            icon.Bind(PathIcon.ForegroundProperty, icon.GetResourceObservable("AccentTextBrush"));
            // IconKey looks up a Geometry resource named by the item's Icon string; an unknown key
            // yields null and leaves the icon empty.
            icon.Bind(PathIcon.DataProperty, new Binding("Icon") { Converter = IconKey.Instance });

            var label = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            row.Children.Add(label);
            // The star column takes the remaining width, so a long title is cut with an ellipsis
            // instead of widening the row.
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding("Title"));

            return row;
        }

        // Row for a data field: field icon, monospaced name and a short muted path.
        internal static Control BuildFieldRow()
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            };
            row.Bind(ToolTip.TipProperty, new Binding("Detail"));

            var icon = new PathIcon
            {
                Width = 14,
                Height = 14,
                Margin = new Avalonia.Thickness(0, 0, 10, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            icon.Classes.Add("tool");
            row.Children.Add(icon);
            icon.Bind(PathIcon.ForegroundProperty, icon.GetResourceObservable("AccentTextBrush"));
            // Unlike the element row, the geometry is looked up once and not bound. It stays null
            // when there is no running application or no IconField resource.
            icon.Data = Avalonia.Application.Current?.FindResource("IconField") as Avalonia.Media.Geometry;

            var name = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace"),
            };
            row.Children.Add(name);
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Path"));

            var path = new TextBlock
            {
                MaxWidth = 120,
                Margin = new Avalonia.Thickness(8, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            path.Classes.Add("muted");
            path.Classes.Add("small");
            row.Children.Add(path);
            Grid.SetColumn(path, 2);
            path.Bind(TextBlock.TextProperty, new Binding("Placeholder"));

            return row;
        }
    }
