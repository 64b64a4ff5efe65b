using System.Collections.Generic;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Everything a template resolves once, shared by the build and the
/// extractor: each referenced image's bytes, each referenced
/// <c>&lt;include&gt;</c> template's root element, stylesheets, font
/// files, and the names that were refused or failed.
/// </summary>
internal sealed class Resources
{
    /// <summary>
    /// The template's <c>&lt;id&gt;</c>, ready to use when the source
    /// names no document.
    /// </summary>
    public string? DocumentName { get; init; }
    /// <summary>
    /// What the inputs were resolved from, for refusal messages;
    /// "the resolver" unless set.
    /// </summary>
    public string SourceName { get; init; } = "the resolver";

    /// <summary>
    /// Each <c>&lt;include&gt;</c> template by <c>id</c>, parsed once
    /// up front.
    /// </summary>
    public Dictionary<string, XElement> Includes { get; } =
        new(System.StringComparer.Ordinal);
    /// <summary>Each <c>&lt;include&gt;</c> file's length by <c>id</c>.</summary>
    public Dictionary<string, int> IncludeLengths { get; } =
        new(System.StringComparer.Ordinal);
    /// <summary>
    /// How deeply each referenced template is itself built, by
    /// <c>id</c>.
    /// </summary>
    public Dictionary<string, int> IncludeDepths { get; } =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// Each referenced <c>&lt;image&gt;</c> file's bytes by
    /// <c>href</c>, or <c>null</c> where the name resolves to no file.
    /// </summary>
    public Dictionary<string, System.ReadOnlyMemory<byte>?> Images { get; } =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// Each file that was fetched but refused, by name, with the
    /// reason.
    /// </summary>
    public Dictionary<string, string> Refused { get; } =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// Each file whose resolution failed outright, by name, with the
    /// reason.
    /// </summary>
    public Dictionary<string, string> Failed { get; } =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// Each referenced file's content type by name, where one was
    /// declared.
    /// </summary>
    public Dictionary<string, string> MediaTypes { get; } =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// The content of each stylesheet, keyed by href.
    /// </summary>
    public Dictionary<string, string> Stylesheets { get; } =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// Each template-owned <c>&lt;font&gt;</c> file's bytes by href, or
    /// <c>null</c> where the name resolves to no file.
    /// </summary>
    public Dictionary<string, System.ReadOnlyMemory<byte>?> FontFiles { get; } =
        new(System.StringComparer.Ordinal);

}
