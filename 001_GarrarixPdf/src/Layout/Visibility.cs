namespace Garrarix.Pdf.Layout;

/// <summary>Where content shows: on screen and in print, or only in one of them.</summary>
public enum Visibility
{
    /// <summary>All.</summary>
    All,
    /// <summary>Print only.</summary>
    PrintOnly,
    /// <summary>Screen only.</summary>
    ScreenOnly,
    /// <summary>The same as <see cref="All"/>.</summary>
    Always = All,
}
