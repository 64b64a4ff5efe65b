/*
 * Two static factories build title-bar control trees in code. Each returns a transparent Grid
 * whose children bind by property name to whatever DataContext the grid inherits: DocumentTitle,
 * TitleBarContent, StatusText and a flag that toggles a style class. The first lays out title and
 * status in two columns. The second adds a leading icon column and also exposes the document title
 * as the automation name. Neither method uses its IServiceProvider argument.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    private partial class TemplateBuilders
    {
        public static object BuildTitleBar(IServiceProvider _)
        {
            // A transparent brush, unlike a null background, makes the whole grid hit-testable, so
            // the tooltip appears anywhere over the bar.
            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Background = Brushes.Transparent
            };
            root.Bind(ToolTip.TipProperty, new Binding("DocumentTitle"));

            var title = new TextBlock();
            root.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("TitleBarContent"));
            // The "chapter" class is present only while IsChapterHandle is true, letting styles
            // restyle chapter titles.
            title.BindClass("chapter", new Binding("IsChapterHandle"), null);
            // The title sits in the star column, so a long title is cut with an ellipsis while the
            // Auto status column keeps its full width.
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var status = new TextBlock();
            root.Children.Add(status);
            Grid.SetColumn(status, 1);
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.Classes.Add("muted");
            status.Classes.Add("small");
            status.Margin = new Thickness(8, 0, 0, 0);
            status.VerticalAlignment = VerticalAlignment.Center;

            return root;
        }

        public static object BuildMasterTitleBar(IServiceProvider _)
        {
            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Background = Brushes.Transparent
            };
            root.Bind(ToolTip.TipProperty, new Binding("DocumentTitle"));
            root.Bind(AutomationProperties.NameProperty, new Binding("DocumentTitle"));

            var icon = new PathIcon();
            root.Children.Add(icon);
            icon.Classes.Add("tool");
            icon.Width = 13;
            icon.Height = 13;
            icon.Margin = new Thickness(0, 0, 8, 0);
            // The resource observable looks up IconMasterPage through the resource tree and pushes
            // a new value whenever that resource changes.
            icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable("IconMasterPage"));

            var title = new TextBlock();
            root.Children.Add(title);
            // Here column 1 is the star column; column 0 holds the fixed-size icon.
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("TitleBarContent"));
            title.BindClass("editingMaster", new Binding("IsEditingMasterPage"), null);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.VerticalAlignment = VerticalAlignment.Center;

            var status = new TextBlock();
            root.Children.Add(status);
            Grid.SetColumn(status, 2);
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.Classes.Add("muted");
            status.Classes.Add("small");
            status.Margin = new Thickness(8, 0, 0, 0);
            status.VerticalAlignment = VerticalAlignment.Center;

            return root;
        }
    }
}
