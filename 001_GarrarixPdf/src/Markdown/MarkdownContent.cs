using System;
using System.Collections.Generic;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Markdown;

/// <summary>
/// Adds <see cref="Markdown(IContent,string,MarkdownLayoutOptions?)"/>, which reads a string of Markdown
/// and lays it out as styled, paginated text.
/// </summary>
public static class MarkdownContent
{
    /// <summary>
    /// Adds the <paramref name="markdown"/> to the <paramref name="content"/> as styled, paginated text.
    /// </summary>
    /// <param name="content">The content to lay the Markdown out in.</param>
    /// <param name="markdown">The Markdown to lay out.</param>
    /// <param name="options">How the Markdown is laid out; the defaults if <see langword="null"/>.</param>
    /// <returns>
    /// The <paramref name="content"/>, so layouts can be chained.
    /// </returns>
    /// <exception cref="ArgumentException">
    /// The <paramref name="markdown"/> is longer than <see cref="MarkdownLayoutOptions.MaxCharacters"/> allows.
    /// </exception>
    public static IContent Markdown(this IContent content, string markdown, MarkdownLayoutOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(markdown);
        // Every call that passes null shares Default. Its properties are init-only, so no call can
        // alter it.
        options ??= MarkdownLayoutOptions.Default;

        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts twice. The check runs before parsing, so oversized input never reaches the
        // parser, and a string of exactly MaxCharacters is still accepted.
        if (markdown.Length > options.MaxCharacters)
        {
            throw new ArgumentException($"The Markdown has {markdown.Length} characters, more than the {options.MaxCharacters} that MarkdownLayoutOptions.MaxCharacters allows.", nameof(markdown));
        }

        (List<Block> blocks, Dictionary<string, (string Destination, string? Title)> references) = BlockParser.Parse(markdown);
        MarkdownWriter writer = new(options, references);

        // Anchors are found over the whole document before anything is laid out.
        writer.FindAnchors(blocks);
        writer.Write(content, blocks, null, tight: false);

        return content;
    }
}
