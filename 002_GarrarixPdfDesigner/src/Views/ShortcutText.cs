using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Input;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// Writes a keyboard shortcut the way the keyboard reads on the machine the editor is running
/// on: <c>Cmd+O</c> on a Mac, where that is the modifier a user reaches for, <c>Ctrl+O</c>
/// everywhere else. The ViewModel keeps the canonical <c>Ctrl+</c> spelling throughout, and
/// every place that shows one to a user does it through this, so the word changes in exactly
/// one place.
/// </summary>
public sealed class ShortcutText : IValueConverter
{
    /// <summary>One instance, read from any place that only has the spelling and wants it said.</summary>
    public static ShortcutText Instance { get; } = new();

    /// <summary><inheritdoc cref="ShortcutText"/></summary>
    public static string For(string? shortcut) =>
        MainView.CommandModifier == KeyModifiers.Meta && !string.IsNullOrEmpty(shortcut)
            ? shortcut.Replace("Ctrl+", "Cmd+", StringComparison.Ordinal)
            : shortcut ?? string.Empty;

    /// <summary>
    /// Anything that is not a string shows as empty text. The replacement is ordinal and
    /// case-sensitive and covers every "Ctrl+", so "Ctrl+Shift+Z" becomes "Cmd+Shift+Z" while
    /// "ctrl+z" stays.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter,
        CultureInfo culture) => For(value as string);

    /// <summary>
    /// One-way only: a two-way binding that writes back fails here.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture) => throw new NotSupportedException();
}
