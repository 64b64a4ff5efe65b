namespace Garrarix.Pdf.Templates;

/// <summary>The kind of one piece of a template text.</summary>
internal enum SegmentKind
{
    /// <summary>Text written as it is.</summary>
    Literal,
    /// <summary>A binding, <c>{expression}</c>, evaluated against the data.</summary>
    Binding,
    /// <summary>A field the layout fills, such as a document property or a call.</summary>
    Field,
    /// <summary>A call with arguments, such as <c>{metadata('name')}</c>.</summary>
    Call,
    /// <summary>The page number, <c>{page}</c>.</summary>
    PageNumber,
    /// <summary>The page count, <c>{pages}</c>.</summary>
    PageCount,
}
