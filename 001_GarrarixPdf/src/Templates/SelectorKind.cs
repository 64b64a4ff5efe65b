namespace Garrarix.Pdf.Templates;

/// <summary>The kind of a style selector: the global base, or a named class.</summary>
internal enum SelectorKind
{
    /// <summary>The base every paragraph receives.</summary>
    Base,
    /// <summary>A named class.</summary>
    Class,
}
