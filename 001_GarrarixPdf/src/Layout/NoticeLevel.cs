namespace Garrarix.Pdf.Layout;

/// <summary>The level of a safety notice.</summary>
public enum NoticeLevel
{
    /// <summary>Notice.</summary>
    Notice,
    /// <summary>Caution.</summary>
    Caution,
    /// <summary>Warning.</summary>
    Warning,
    /// <summary>Danger.</summary>
    Danger,
}
