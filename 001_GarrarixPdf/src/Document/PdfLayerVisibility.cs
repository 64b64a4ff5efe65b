namespace Garrarix.Pdf.Document;

/// <summary>
/// When the content of a layer shows.
/// </summary>
public enum PdfLayerVisibility
{
    /// <summary>
    /// On screen and in print.
    /// </summary>
    Always,

    /// <summary>
    /// On screen only, never printed.
    /// </summary>
    ScreenOnly,

    /// <summary>
    /// In print only, hidden on screen.
    /// </summary>
    PrintOnly,
}
