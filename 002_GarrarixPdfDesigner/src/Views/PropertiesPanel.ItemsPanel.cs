/*
 * Holds a shared template that builds a StackPanel to lay out the properties items.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Garrarix.Pdf.Designer.Views
{
    public sealed partial class PropertiesPanel : UserControl
    {
        /// <summary>
        /// The lambda runs on each build, so every host gets its own StackPanel.
        /// </summary>
        private static readonly FuncTemplate<Panel?> PropertiesItemsPanel = new(() => new StackPanel());
    }
}
