/*
 * Builds, in code, the visual tree for one entry of the page strip: a section header, a page
 * thumbnail with captions, and drop lines for reordering. A root panel stacks the header and page
 * vertically and lays the drop lines over that stack. Path bindings have no source, so they
 * resolve against whatever DataContext the host gives the returned control. Icon geometries are
 * looked up as static resources through the supplied service provider, and most look is left to
 * the style classes added here.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// The service provider is needed only for the three StaticResourceExtension lookups; the
        /// return type is object, so callers receive the root panel untyped.
        /// </summary>
        public static object BuildPageStripItem(IServiceProvider serviceProvider)
        {
            // A plain Panel puts every child in the same area, so the body and both drop lines
            // overlap instead of stacking.
            var root = new Panel();

            var body = new StackPanel { Spacing = 4.0 };
            root.Children.Add(body);

            // Section header shown above the first page of a section.
            var header = new DockPanel { Background = Brushes.Transparent };
            header.Classes.Add("sectionHeader");
            // When StartsSection is false the header is hidden, and the page entry moves up to the
            // top of the body.
            header.Bind(Visual.IsVisibleProperty, new Binding("StartsSection"));
            body.Children.Add(header);

            var menuButton = new Button();
            // Docked children are placed in the order they are added, so the menu button, docked
            // right first, ends up rightmost and the add-page button sits to its left.
            DockPanel.SetDock(menuButton, Dock.Right);
            menuButton.Classes.Add("tool");
            menuButton.Classes.Add("icon");
            menuButton.Classes.Add("sectionMenu");
            // The tooltip text is fixed while the automation name comes from SectionActionsName,
            // so screen readers can be given a different label.
            ToolTip.SetTip(menuButton, "Section actions (right-click the header)");
            menuButton.Bind(AutomationProperties.NameProperty, new Binding("SectionActionsName"));
            var menuIcon = new PathIcon();
            menuIcon.Classes.Add("tool");
            // ProvideValue returns object; the cast to Geometry throws if the resource under this
            // key is some other type.
            menuIcon.Data = (Geometry)new StaticResourceExtension("IconMore").ProvideValue(serviceProvider);
            menuButton.Content = menuIcon;
            header.Children.Add(menuButton);

            var addPageButton = new Button();
            DockPanel.SetDock(addPageButton, Dock.Right);
            addPageButton.Classes.Add("tool");
            addPageButton.Classes.Add("icon");
            addPageButton.Classes.Add("sectionAddPage");
            addPageButton.Bind(ToolTip.TipProperty, new Binding("AddPageTip"));
            addPageButton.Bind(AutomationProperties.NameProperty, new Binding("AddPageName"));
            var addPageIcon = new PathIcon();
            addPageIcon.Classes.Add("tool");
            addPageIcon.Data = (Geometry)new StaticResourceExtension("IconAddPage").ProvideValue(serviceProvider);
            addPageButton.Content = addPageIcon;
            header.Children.Add(addPageButton);

            var sectionTitle = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Background = Brushes.Transparent
            };
            sectionTitle.Bind(ToolTip.TipProperty, new Binding("SectionHeaderTip"));
            // Added last and not docked, the title fills whatever width the two right-docked
            // buttons leave.
            header.Children.Add(sectionTitle);

            var grip = new PathIcon();
            grip.Classes.Add("sectionGrip");
            grip.Data = (Geometry)new StaticResourceExtension("IconMove").ProvideValue(serviceProvider);
            grip.Width = 10.0;
            grip.Height = 10.0;
            grip.Margin = new Thickness(0.0, 0.0, 4.0, 0.0);
            sectionTitle.Children.Add(grip);

            var sectionName = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            sectionName.Classes.Add("muted");
            sectionName.Classes.Add("small");
            sectionName.Classes.Add("pageSection");
            // With CharacterEllipsis, a long section name is cut to the space left beside the
            // buttons.
            sectionName.Bind(TextBlock.TextProperty, new Binding("SectionText"));
            sectionTitle.Children.Add(sectionName);

            // Page entry: rail on the left, thumbnail and captions on the right.
            var page = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Background = Brushes.Transparent
            };
            page.Bind(ToolTip.TipProperty, new Binding("Tip"));
            page.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
            body.Children.Add(page);

            var rail = new Border();
            rail.Classes.Add("sectionRail");
            // With no Grid.SetColumn call the rail stays in column 0.
            page.Children.Add(rail);

            var pageContent = new StackPanel { Spacing = 4.0 };
            Grid.SetColumn(pageContent, 1);
            page.Children.Add(pageContent);

            var thumbHost = new Panel { HorizontalAlignment = HorizontalAlignment.Center };
            pageContent.Children.Add(thumbHost);

            var thumbFrame = new Border();
            thumbFrame.Classes.Add("pageThumb");
            // The "current" class is added while IsCurrent is true and removed while it is false.
            thumbFrame.BindClass("current", new Binding("IsCurrent"), null);
            thumbHost.Children.Add(thumbFrame);

            var thumbnail = new PageThumbnail();
            thumbnail.Bind(PageThumbnail.SceneProperty, new Binding("Scene"));
            // A Binding with a Source and no path yields the source itself, so the width stays 104
            // while the height follows ThumbnailHeight.
            thumbnail.Bind(Layoutable.WidthProperty, new Binding { Source = 104.0 });
            thumbnail.Bind(Layoutable.HeightProperty, new Binding("ThumbnailHeight"));
            thumbFrame.Child = thumbnail;

            // Sharing thumbHost with the frame, this line is drawn over the top edge of the
            // thumbnail.
            var dropThumb = new Border { VerticalAlignment = VerticalAlignment.Top };
            dropThumb.Classes.Add("dropLine");
            dropThumb.Classes.Add("dropThumb");
            thumbHost.Children.Add(dropThumb);

            var pageNumber = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            pageNumber.Classes.Add("small");
            pageNumber.Bind(TextBlock.TextProperty, new Binding("Label"));
            pageContent.Children.Add(pageNumber);

            var masterName = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            masterName.Classes.Add("muted");
            masterName.Classes.Add("small");
            masterName.Classes.Add("pageMaster");
            masterName.Bind(TextBlock.TextProperty, new Binding("MasterText"));
            // When ShowsMaster is false the master caption is hidden.
            masterName.Bind(Visual.IsVisibleProperty, new Binding("ShowsMaster"));
            pageContent.Children.Add(masterName);

            // Drop indicators for reordering pages.
            var dropTop = new Border { VerticalAlignment = VerticalAlignment.Top };
            dropTop.Classes.Add("dropLine");
            dropTop.Classes.Add("dropTop");
            // Added after the body with equal ZIndex, the drop lines draw above it, at the top and
            // bottom edges of the whole entry, header included.
            root.Children.Add(dropTop);

            var dropBottom = new Border { VerticalAlignment = VerticalAlignment.Bottom };
            dropBottom.Classes.Add("dropLine");
            dropBottom.Classes.Add("dropBottom");
            root.Children.Add(dropBottom);

            return root;
        }
    }
}
