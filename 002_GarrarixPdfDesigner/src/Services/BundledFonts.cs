namespace Garrarix.Pdf.Designer.Services;

/// <summary>The families every PDF reader can show without an embedded face.</summary>
public static class BundledFonts
{
    /// <summary>The three standard PDF families, sans, serif and mono, which a report can use on any machine.</summary>
    public static IReadOnlyList<string> ReportSafe { get; } = ["Helvetica", "Times", "Courier"];
}
