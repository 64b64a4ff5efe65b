namespace Garrarix.Pdf.Templates;

/// <summary>
/// Where a template's references are read from: the templates it includes or extends, by name and version, and the
/// resources it names, such as images and fonts, by URI.
/// </summary>
public interface ITemplateResolver
{
    /// <summary>The source of the template <paramref name="name"/>, pinned to <paramref name="version"/> when one is
    /// given; null when there is none.</summary>
    ValueTask<string?> GetTemplateAsync(string name, string? version, CancellationToken cancellationToken);

    /// <summary>The bytes of the resource at <paramref name="uri"/>; null when there is none.</summary>
    ValueTask<ReadOnlyMemory<byte>?> GetResourceAsync(string uri, CancellationToken cancellationToken);
}
