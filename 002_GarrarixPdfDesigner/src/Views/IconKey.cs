using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// Resolves an element-type icon key to the <see cref="Avalonia.Media.Geometry"/> application
/// resource of the same name, or <c>null</c> when there is none.
/// </summary>
public sealed class IconKey : IValueConverter
{
    public static IconKey Instance { get; } = new();

    /// <summary>
    /// Returns null for a non-string value, when there is no application, or when the resource is
    /// not a Geometry.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string key && Application.Current?.TryFindResource(key, out var found) == true
            ? found as Avalonia.Media.Geometry : null;

    /// <summary>
    /// One-way only; binding back throws.
    /// </summary>
    public object? ConvertBack(
        object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
