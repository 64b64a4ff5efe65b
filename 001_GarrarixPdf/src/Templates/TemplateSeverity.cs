namespace Garrarix.Pdf.Templates;

/// <summary>How serious a template diagnostic is.</summary>
public enum TemplateSeverity
{
    /// <summary>A note that changes nothing in the output.</summary>
    Info,
    /// <summary>Something the template does that is probably not meant; the template still renders.</summary>
    Warning,
    /// <summary>The template cannot be rendered.</summary>
    Error,
}
