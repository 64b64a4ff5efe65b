using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// One row of the font category filter: a named category, or a null category for all fonts.
/// </summary>
public sealed record FontCategoryFilter(string Name, FontCategory? Category);
