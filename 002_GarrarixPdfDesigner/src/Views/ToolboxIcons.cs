namespace Garrarix.Pdf.Designer.Views;

using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The icon of each toolbox entry, by the key its items carry: one for one
/// kind of thing placed, another for one way of drawing several things in
/// a row, and one per toolbox group, so a collapsed group still shows what
/// it holds.
/// </summary>
/// <remarks>
/// Reads the application-level resources directly, with nothing found
/// showing nothing rather than a broken image.
/// </remarks>
public sealed class ToolboxIcons : IValueConverter
{
    /// <summary>The one value every toolbox header and item is asked with.</summary>
    public static ToolboxIcons Instance { get; } = new();

    /// <summary>The key a toolbox group's header asks for its icon with.</summary>
    public static string KeyOf(ToolboxGroup? group) => ToolboxItem.GroupIconKey(group);

    /// <summary>
    /// The key of an item's icon.
    /// </summary>
    public static string KeyOf(ToolboxItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.IconKey;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Takes the item to have the icon of, the key of an icon itself, or a
    /// toolbox group; anything else asks for the key of no group.
    /// </remarks>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A string is taken as the icon key itself. Anything else, null included, is tried as a
        // toolbox group, and a non-group becomes no group.
        string key = value switch
        {
            ToolboxItem item => KeyOf(item),
            string name => name,
            _ => KeyOf(value as ToolboxGroup?),
        };
        // With no running application, or no resource under the key, this returns null, so the
        // image shows nothing.
        return Application.Current is { } application &&
            application.TryFindResource(key, out object? icon)
                ? icon
                : null;
    }

    /// <inheritdoc />
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The icons are one-way, so nothing converts back.
        throw new NotSupportedException();
    }
}
