namespace Garrarix.Pdf.Templates.Css;

/// <summary>The operator of an attribute selector.</summary>
internal enum CssAttributeMatch
{
    /// <summary><c>[name]</c>: the attribute is present.</summary>
    Exists,
    /// <summary><c>[name=value]</c>: the value is equal.</summary>
    Equals,
    /// <summary><c>[name~=value]</c>: one of the space-separated words is equal.</summary>
    Includes,
    /// <summary><c>[name|=value]</c>: the value is equal, or starts with it and a dash.</summary>
    DashMatch,
    /// <summary><c>[name^=value]</c>: the value starts with it.</summary>
    Prefix,
    /// <summary><c>[name$=value]</c>: the value ends with it.</summary>
    Suffix,
    /// <summary><c>[name*=value]</c>: the value contains it.</summary>
    Substring,
}
