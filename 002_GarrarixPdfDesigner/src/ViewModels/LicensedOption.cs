using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
///     One option as the navigation shows it: what it is called, its title in
///     the menu, the feature it needs, the words it answers to, and what it says
///     while it is not available yet.
/// </summary>
public sealed record LicensedOption(
    string Title, string MenuTitle, LicensedFeature Feature,
    string Keywords, string NotYet);
