namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The page fields that count within a section.</summary>
public static class NumberingField
{
    /// <summary>The page number within the section.</summary>
    public const string SectionNumberKey = "page.section-number";

    /// <summary>The page number within the section, under its other name.</summary>
    public const string PageInSectionKey = "section.page";
}
