namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
///     Where on which page a click landed.
/// </summary>
public readonly record struct PagePoint(int Page, double X, double Y);
