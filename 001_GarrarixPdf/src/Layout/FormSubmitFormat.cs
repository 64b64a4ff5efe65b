namespace Garrarix.Pdf.Layout;

/// <summary>The format a form is submitted in.</summary>
public enum FormSubmitFormat
{
    /// <summary>Html.</summary>
    Html,
    /// <summary>Fdf.</summary>
    Fdf,
    /// <summary>Xfdf.</summary>
    Xfdf,
}
