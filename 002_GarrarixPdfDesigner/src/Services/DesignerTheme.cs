namespace Garrarix.Pdf.Designer.Services;

/// <summary>The colour themes the designer offers.</summary>
public static class DesignerTheme
{
    /// <summary>Every theme, in the order the preferences list them.</summary>
    public static IReadOnlyList<ThemeChoice> All { get; } = [ThemeChoice.System, ThemeChoice.Light, ThemeChoice.Dark];
}
