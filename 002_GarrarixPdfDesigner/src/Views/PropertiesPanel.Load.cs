/*
 * Clears the panel named "Panel", then builds a text box for each property item, and copies every
 * edit to that text box back into the item's Value.
 */
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Reactive;

using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class PropertiesPanel : UserControl
{
    private static readonly FuncTemplate<Panel?> PropertyItemsPanel =
        new(() => new StackPanel { Spacing = 8 });

    private void Load(IReadOnlyList<PropertyItem> items)
    {
        this.FindControl<StackPanel>("Panel").Children.Clear();

        foreach (var item in items)
        {
            var textBox = new TextBox { Text = item.Value };
            // Avalonia sends the current text on subscribing, so Value is written once with its
            // own text before any edit.
            textBox.GetObservable(TextBox.TextProperty).Subscribe(new AnonymousObserver<string?>(value => item.Value = value));
        }
    }
}
