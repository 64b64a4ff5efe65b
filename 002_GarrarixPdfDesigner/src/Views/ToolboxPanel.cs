/*
 * Builds, in code rather than markup, the tile for one toolbox entry: a focusable border around a
 * three-column grid with an icon and optional badge, a stack of name, detail and thumbnail, and a
 * favourite star button. Nothing is set from data directly. Every text, visibility and class comes
 * from a binding resolved against the tile's data context. Thumbnail attachment goes to
 * OnThumbnailAttached and star clicks go to OnStarClick, both handled elsewhere in the class.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class ToolboxPanel : UserControl
{
    /// <summary>One toolbox entry — icon chip, name, one-line detail, preview
    /// and favourite star, with a richer tooltip.</summary>
    private Border BlockEntry()
    {
        var border = new Border();
        border.Classes.Add("toolboxItem");
        // The "!" prefix negates the bound value, so the "disabled" class is applied while
        // IsEnabled is false and removed when it turns true.
        border.BindClass("disabled", new Avalonia.Data.Binding("!" + nameof(ToolboxItem.IsEnabled)), null);
        border.BindClass("action", new Avalonia.Data.Binding(nameof(ToolboxItem.IsAction)), null);
        // Making the border focusable lets the keyboard land on the tile itself, which is why the
        // star below is kept out of the focus order.
        border.Focusable = true;
        // The focusable border is the entry — expose its name and description
        // so assistive technology announces the whole tile.
        border.Bind(AutomationProperties.NameProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.Title)));
        border.Bind(AutomationProperties.HelpTextProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.Description)));

        var tipTitle = new TextBlock();
        tipTitle.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.Title)));
        tipTitle.FontWeight = FontWeight.SemiBold;

        var tipText = new TextBlock();
        tipText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.Description)));
        tipText.TextWrapping = TextWrapping.Wrap;

        var tipThumb = new PageThumbnail();
        tipThumb.Bind(PageThumbnail.SceneProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.Preview)));
        tipThumb.Bind(PageThumbnail.CropProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.PreviewCrop)));
        tipThumb.Width = 210;
        tipThumb.Height = 120;
        tipThumb.HorizontalAlignment = HorizontalAlignment.Left;
        // Unlike the nameof paths, string paths such as "HasPreview", "ShowsThumbnail" and
        // "FavouriteTip" are not checked at compile time, so renaming the property leaves the
        // binding unresolved.
        tipThumb.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("HasPreview"));

        // The tooltip reuses the same Preview and PreviewCrop values as the inline thumbnail, but
        // at 210 by 120 instead of 120 by 52.
        ToolTip.SetTip(border, new StackPanel
        {
            MaxWidth = 280,
            Spacing = 6,
            Children = { tipTitle, tipText, tipThumb },
        });

        var icon = new PathIcon();
        icon.Classes.Add("tool");
        icon.Classes.Add("entryIcon");
        icon.Width = 14;
        icon.Height = 14;
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentTextBrush"));
        // With no path, the binding passes the whole data context to ToolboxIcons, so the
        // converter chooses the icon from the entry itself rather than from one property.
        icon.Bind(PathIcon.DataProperty, new Avalonia.Data.Binding
        {
            Converter = ToolboxIcons.Instance,
        });

        var badge = new TextBlock();
        badge.Classes.Add("entryBadge");
        badge.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.Badge)));
        badge.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.HasBadge)));

        var iconBox = new Panel
        {
            Margin = new Thickness(0, 2, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Children = { icon, badge },
        };
        iconBox.Classes.Add("entryIconBox");

        var name = new TextBlock();
        name.Classes.Add("entryName");
        name.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.Title)));
        name.TextTrimming = TextTrimming.CharacterEllipsis;

        var detail = new TextBlock();
        detail.Classes.Add("entryDetail");
        detail.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.DetailText)));
        detail.TextWrapping = TextWrapping.Wrap;
        detail.MaxLines = 2;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;

        var thumb = new PageThumbnail();
        thumb.Classes.Add("blockThumbnail");
        thumb.Bind(PageThumbnail.SceneProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.Preview)));
        thumb.Bind(PageThumbnail.CropProperty, new Avalonia.Data.Binding(nameof(ToolboxItem.PreviewCrop)));
        thumb.Width = 120;
        thumb.Height = 52;
        thumb.Margin = new Thickness(0, 4, 0, 2);
        thumb.HorizontalAlignment = HorizontalAlignment.Left;
        // The inline thumbnail uses ShowsThumbnail, while the tooltip copy uses HasPreview, so an
        // entry can show a preview in its tooltip without showing one in the tile.
        thumb.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("ShowsThumbnail"));
        // This handler fires each time the thumbnail enters the visual tree, not just once at
        // construction.
        thumb.AttachedToVisualTree += OnThumbnailAttached;

        var body = new StackPanel
        {
            Spacing = 1,
            Children = { name, detail, thumb },
        };
        Grid.SetColumn(body, 1);
        body.Classes.Add("entryText");

        var star = new Button();
        star.Classes.Add("favouriteStar");
        star.BindClass("on", new Avalonia.Data.Binding("IsFavourite"), null);
        // Turning off focus keeps Tab moving from tile to tile instead of stopping on every star.
        star.Focusable = false;
        star.HorizontalAlignment = HorizontalAlignment.Right;
        // Registering for Direct and Bubble means the click reaches OnStarClick when it is raised
        // on the button itself.
        star.AddHandler(Button.ClickEvent, OnStarClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        star.Bind(ToolTip.TipProperty, new Avalonia.Data.Binding("FavouriteTip"));
        star.Bind(AutomationProperties.NameProperty, new Avalonia.Data.Binding("FavouriteTip"));

        var starIcon = new PathIcon();
        starIcon.Classes.Add("tool");
        starIcon.Classes.Add("favourite");
        starIcon.Width = 12;
        starIcon.Height = 12;
        // Here the converter gets the FavouriteIconKey value rather than the whole entry, so
        // ToolboxIcons must handle both kinds of input.
        starIcon.Bind(PathIcon.DataProperty, new Avalonia.Data.Binding("FavouriteIconKey") { Converter = ToolboxIcons.Instance });
        star.Content = starIcon;

        var starBox = new Panel
        {
            Width = 22,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { star },
        };
        Grid.SetColumn(starBox, 2);
        starBox.Classes.Add("starBox");

        // In the "Auto,*,Auto" layout, the icon box (column 0 by default) and the 22-wide star box
        // take their natural widths and the text stack gets the rest. That is why the name trims
        // with an ellipsis and the detail wraps to at most two lines.
        border.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children = { iconBox, body, starBox },
        };
        return border;
    }
}
