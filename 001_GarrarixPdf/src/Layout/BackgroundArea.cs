namespace Garrarix.Pdf.Layout;

/// <summary>The area of a page a background covers.</summary>
public enum BackgroundArea
{
    /// <summary>Page.</summary>
    Page,
    /// <summary>Content area.</summary>
    ContentArea,
    /// <summary>Trim.</summary>
    Trim,
    /// <summary>Bleed.</summary>
    Bleed,
    /// <summary>Sheet.</summary>
    Sheet,
}
