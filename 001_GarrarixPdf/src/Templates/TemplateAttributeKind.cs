namespace Garrarix.Pdf.Templates;

/// <summary>The kind of value a template attribute takes, which decides how it is read and checked.</summary>
public enum TemplateAttributeKind
{
    /// <summary>Text, which may hold bindings such as <c>{order.number}</c>.</summary>
    Text,
    /// <summary>An expression, without braces, such as <c>total &gt; 0</c>.</summary>
    Expression,
    /// <summary>A length such as <c>12pt</c> or <c>4mm</c>.</summary>
    Length,
    /// <summary>A length that may also be relative, such as <c>1.2em</c> or <c>50%</c>.</summary>
    RelativeLength,
    /// <summary>A number.</summary>
    Number,
    /// <summary>A whole number.</summary>
    WholeNumber,
    /// <summary>A whole number of a custom element's property: the same as <see cref="WholeNumber"/>.</summary>
    Integer = WholeNumber,
    /// <summary>A decimal number, kept exact.</summary>
    Decimal,
    /// <summary><c>true</c> or <c>false</c>.</summary>
    Boolean,
    /// <summary>A colour.</summary>
    Color,
    /// <summary>One value of a fixed list.</summary>
    Choice,
    /// <summary>Grid tracks, such as <c>1fr 2fr 30mm</c>.</summary>
    Tracks,
    /// <summary>A page size, such as <c>A4</c> or <c>210mm 297mm</c>.</summary>
    PageSize,
    /// <summary>A margin of one to four lengths.</summary>
    Margin,
    /// <summary>A resource reference: a file, a URL or a data URI.</summary>
    Resource,
    /// <summary>A template reference, read through the resolver.</summary>
    Template,
    /// <summary>A name, such as of a style, a master or a data model.</summary>
    Name,
    /// <summary>An identifier, such as of an anchor.</summary>
    Identifier,
    /// <summary>Style class names, separated by spaces.</summary>
    Classes,
    /// <summary>CSS declarations.</summary>
    Css,
    /// <summary>A data binding whose value is taken as it is.</summary>
    Binding,
}
