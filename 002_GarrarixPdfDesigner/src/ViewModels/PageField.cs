namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
///     One of the fields the designer owns on a page, and the token written when
///     it is used.
/// </summary>
public sealed record PageField(string Key, string Name, string Token, string Detail)
{
    /// <summary>The page number.</summary>
    public const string NumberKey = "page.number";

    /// <summary>The number of pages.</summary>
    public const string TotalKey = "page.count";

    /// <summary>The page label.</summary>
    public const string CapsKey = "page.label";

    /// <summary>The number of pages of the section.</summary>
    public const string DecadePartKey = "page.section-count";

    /// <summary>The number of pages of the section, under its other name.</summary>
    public const string DecadeKey = "section.pages";

    /// <summary>A field by its key and what it shows; its token is the key in braces.</summary>
    public PageField(string key, string name)
        : this(key, name, "{" + key + "}", name)
    {
    }
}
