/*
 * Builds the control for one palette row as a three-column grid whose children all bind by name to
 * the row's data context, so one control tree can show any entry the list supplies. A disabled
 * entry gets the "unavailable" class and shows its reason under the title. The key cap hides when
 * the entry has no shortcut. The partial view also declares the kinds of drag it tells apart.
 */
namespace Garrarix.Pdf.Designer.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public sealed partial class MainView : UserControl
{
    private enum DragKind
    {
        Insert = 0,
        Move = 1,
        Place = 2,
        Resize = 3,
        Marquee = 4,
        ColumnBorder = 5,
        InsertAndDrop = 6,
    }

    /// <summary>
    /// Builds one palette row: the title over the reason a disabled entry gives, then the key cap,
    /// then the category, each bound to the row's <see cref="ViewModels.PaletteEntry"/>.
    /// </summary>
    private static Control BuildPaletteEntry()
    {
        // The star column takes whatever width is left, so a long title or reason is ellipsized
        // instead of pushing the key cap and category out of the row.
        Grid entry = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        entry.Classes.Add("paletteEntry");
        entry.BindClass("unavailable", new Binding("!IsEnabled"), null);
        // A transparent background, unlike none, lets pointer input over the empty parts of the
        // row reach the grid.
        entry.Background = Brushes.Transparent;

        TextBlock title = new() { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        TextBlock description = new() { TextTrimming = TextTrimming.CharacterEllipsis };
        description.Classes.Add("muted");
        description.Classes.Add("small");
        description.Bind(TextBlock.TextProperty, new Binding("UnavailableReason"));
        // When the entry is enabled, the stack holds only the visible title, which stays
        // vertically centred.
        description.Bind(Visual.IsVisibleProperty, new Binding("!IsEnabled"));

        entry.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { title, description }
        });

        TextBlock shortcut = new();
        shortcut.Bind(TextBlock.TextProperty, new Binding("Shortcut") { Converter = ShortcutText.Instance });

        Border keyCap = new() { Margin = new Thickness(12, 0, 0, 0), Child = shortcut };
        Grid.SetColumn(keyCap, 1);
        keyCap.Classes.Add("keyCap");
        keyCap.Bind(Visual.IsVisibleProperty, new Binding("HasShortcut"));
        entry.Children.Add(keyCap);

        // The fixed width keeps categories right-aligned in one column across rows, whatever their
        // length.
        TextBlock category = new()
        {
            Width = 92,
            Margin = new Thickness(12, 0, 0, 0),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(category, 2);
        category.Classes.Add("muted");
        category.Classes.Add("small");
        category.Bind(TextBlock.TextProperty, new Binding("CategoryText"));
        entry.Children.Add(category);

        return entry;
    }
}
