namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// The reference sizes used to resolve em, rem and percentage lengths in style sheets.
/// </summary>
internal readonly record struct CssLengthBase(double Em, double Rem, double? Percent = null);
