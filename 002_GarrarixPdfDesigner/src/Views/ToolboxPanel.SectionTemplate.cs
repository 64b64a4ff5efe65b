/*
 * Builds, in code rather than XAML, the visual tree for one collapsible toolbox section: a header
 * button with expand and group icons, title and item count, then a reveal panel holding the
 * section's entries and an empty-state message. Every binding is a path string resolved against
 * the section's data context, so whatever object is supplied there must expose those property
 * names. Entry tiles come from BuildEntry, which finds the owning ToolboxPanel through the XAML
 * service provider and hands construction to its BlockEntry method.
 */
using System;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views
{
    public sealed partial class ToolboxPanel : UserControl
    {
        private partial class TemplateBuilders
        {
            /// <summary>
            /// The service provider is not used directly here; it is captured by the entry template
            /// below so that each generated entry can reach the owning panel.
            /// </summary>
            public static object BuildSection(IServiceProvider serviceProvider)
            {
                var root = new StackPanel();
                root.Spacing = 1;
                root.Classes.Add("toolboxSection");

                var header = new Button();
                root.Children.Add(header);
                header.Classes.Add("toolboxSection");
                header.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
                header.Bind(ToolTip.TipProperty, new Binding("ToggleToolTip"));
                header.Bind(AutomationProperties.NameProperty, new Binding("Title"));

                var headerGrid = new Grid();
                header.Content = headerGrid;
                // The two icon columns size to their content, the title takes the remaining width
                // so long titles trim with an ellipsis, and the count keeps its natural width at
                // the right edge.
                headerGrid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(0, GridUnitType.Auto),
                    new ColumnDefinition(0, GridUnitType.Auto),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(0, GridUnitType.Auto)
                };

                // No Grid.SetColumn call, so this icon sits in the default column 0.
                var expandIcon = new PathIcon();
                headerGrid.Children.Add(expandIcon);
                expandIcon.Classes.Add("tool");
                expandIcon.Width = 10;
                expandIcon.Height = 10;
                expandIcon.Margin = new Thickness(0, 0, 4, 0);
                // Binding to the resource observable rather than reading the brush once lets the
                // icon follow a later change to the MutedTextBrush resource.
                expandIcon.Bind(TemplatedControl.ForegroundProperty, expandIcon.GetResourceObservable("MutedTextBrush"));
                // ExpandIconKey is only a key; the ToolboxIcons converter turns it into the value
                // assigned to the icon's Data.
                expandIcon.Bind(PathIcon.DataProperty, new Binding("ExpandIconKey") { Converter = ToolboxIcons.Instance });

                var groupIcon = new PathIcon();
                headerGrid.Children.Add(groupIcon);
                Grid.SetColumn(groupIcon, 1);
                groupIcon.Classes.Add("tool");
                groupIcon.Width = 12;
                groupIcon.Height = 12;
                groupIcon.Margin = new Thickness(0, 0, 6, 0);
                groupIcon.Bind(TemplatedControl.ForegroundProperty, groupIcon.GetResourceObservable("MutedTextBrush"));
                groupIcon.Bind(PathIcon.DataProperty, new Binding("GroupIconKey") { Converter = ToolboxIcons.Instance });

                var title = new TextBlock();
                headerGrid.Children.Add(title);
                Grid.SetColumn(title, 2);
                title.Classes.Add("toolboxGroup");
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                title.VerticalAlignment = VerticalAlignment.Center;

                var count = new TextBlock();
                headerGrid.Children.Add(count);
                Grid.SetColumn(count, 3);
                count.Classes.Add("toolboxCount");
                count.FontSize = 11;
                count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("MutedTextBrush"));
                count.Bind(TextBlock.TextProperty, new Binding("ItemCount"));
                count.VerticalAlignment = VerticalAlignment.Center;

                var reveal = new RevealPanel();
                root.Children.Add(reveal);
                // Open state comes only from IsExpanded, so the header's ToggleCommand reaches the
                // body through the data context, not through any direct link between the two
                // controls.
                reveal.Bind(RevealPanel.IsOpenProperty, new Binding("IsExpanded"));

                var body = new StackPanel();
                reveal.Child = body;
                body.Spacing = 1;

                var entries = new ItemsControl();
                body.Children.Add(entries);
                entries.Classes.Add("entries");
                entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
                // The lambda ignores both the item and the namescope; each realized item calls
                // BuildEntry again, so every entry gets its own control.
                entries.ItemTemplate = new FuncDataTemplate<ToolboxItem>((_, _) => (Control)BuildEntry(serviceProvider));

                var emptyText = new TextBlock();
                body.Children.Add(emptyText);
                emptyText.Classes.Add("muted");
                emptyText.Margin = new Thickness(12, 0, 8, 6);
                emptyText.FontSize = 11;
                emptyText.TextWrapping = TextWrapping.Wrap;
                emptyText.Bind(TextBlock.TextProperty, new Binding("EmptyText"));
                // The ItemsControl stays in the tree either way; this message shows only while
                // IsEmpty is true.
                emptyText.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));

                return root;
            }

            /// <summary>Builds one toolbox entry tile for the panel that owns the template.</summary>
            public static object BuildEntry(IServiceProvider serviceProvider)
            {
                // The root object is cast to ToolboxPanel, so a template loaded under any other
                // root throws here; a missing IRootObjectProvider service fails at the member
                // access.
                var owner = (ToolboxPanel)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;
                return owner.BlockEntry();
            }
        }
    }
}
