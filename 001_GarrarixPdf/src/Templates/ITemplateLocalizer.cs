using System.Globalization;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Translates the strings a template names by key, such as <c>t:key="receipt:title"</c>, into the culture of a render.
/// </summary>
public interface ITemplateLocalizer
{
    /// <summary>The text of <paramref name="key"/> in <paramref name="culture"/>; false when there is none.</summary>
    bool TryTranslate(string key, CultureInfo culture, out string text);
}
