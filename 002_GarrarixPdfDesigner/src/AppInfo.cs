using System.Reflection;

namespace Garrarix.Pdf.Designer;

/// <summary>The designer's version and build, read from its assembly.</summary>
public static class AppInfo
{
    /// <summary>The informational version: the version, then "+" and the source revision when the build knows it.</summary>
    private static readonly string Informational =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AppInfo).Assembly.GetName().Version?.ToString()
        ?? "1.0.0";

    /// <summary>The designer's version, such as "1.0.0".</summary>
    public static string DesignerVersion { get; } = Informational.Split('+')[0];

    /// <summary>The source the designer was built from, or empty when the build does not say.</summary>
    public static string DesignerBuild { get; } = Informational.Contains('+') ? Informational[(Informational.IndexOf('+') + 1)..] : string.Empty;
}
