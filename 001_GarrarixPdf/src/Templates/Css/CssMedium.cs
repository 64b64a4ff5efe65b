namespace Garrarix.Pdf.Templates.Css;

/// <summary>The medium a rule applies to, from the <c>@media</c> rules around it.</summary>
internal enum CssMedium
{
    /// <summary>Every medium.</summary>
    All,
    /// <summary><c>@media print</c>: the PDF.</summary>
    Print,
    /// <summary><c>@media screen</c>: the preview only.</summary>
    Screen,
}
