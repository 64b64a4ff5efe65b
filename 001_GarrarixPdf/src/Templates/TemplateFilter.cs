using System.Globalization;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// A filter a template applies with <c>{value | name:argument}</c>: it is given the value, the evaluated arguments and
/// the culture of the render, and returns the filtered value.
/// </summary>
public delegate object? TemplateFilter(object? value, IReadOnlyList<object?> arguments, CultureInfo culture);
