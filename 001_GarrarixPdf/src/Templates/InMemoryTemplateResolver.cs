namespace Garrarix.Pdf.Templates;

/// <summary>A resolver that serves templates from memory, for tests and fixtures.</summary>
public sealed class InMemoryTemplateResolver : ITemplateResolver
{
    /// <summary>
    /// Names and URIs match ordinally: "Invoice" and "invoice" are two entries.
    /// </summary>
    private readonly Dictionary<string, string> _templates = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ReadOnlyMemory<byte>> _resources = new(StringComparer.Ordinal);

    /// <summary>Registers a template under a name, optionally pinned to a version.</summary>
    public InMemoryTemplateResolver AddTemplate(string name, string source, string? version = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(source);
        // Registering the same name and version again replaces the earlier source. The same holds
        // for resources.
        _templates[Key(name, version)] = source;
        return this;
    }

    /// <summary>Registers a resource (a font, an image) under its URI.</summary>
    public InMemoryTemplateResolver AddResource(string uri, ReadOnlyMemory<byte> data)
    {
        ArgumentException.ThrowIfNullOrEmpty(uri);
        _resources[uri] = data;
        return this;
    }

    /// <inheritdoc/>
    public ValueTask<string?> GetTemplateAsync(string name, string? version, CancellationToken cancellationToken)
    {
        // A null name throws, while an empty one simply finds nothing.
        ArgumentNullException.ThrowIfNull(name);

        // A versioned lookup falls back to the template registered without a version, so a test
        // that registers one template serves every requested version.
        return _templates.TryGetValue(Key(name, version), out var source) ||
               (version is not null && _templates.TryGetValue(Key(name, null), out source))
            ? ValueTask.FromResult<string?>(source)
            : ValueTask.FromResult<string?>(null);
    }

    /// <inheritdoc/>
    public ValueTask<ReadOnlyMemory<byte>?> GetResourceAsync(string uri, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uri);
        return ValueTask.FromResult<ReadOnlyMemory<byte>?>(
            _resources.TryGetValue(uri, out var data) ? data : null);
    }

    /// <summary>
    /// The NUL separator keeps versioned keys apart from bare names. For example, "a" with version
    /// "b" becomes "a\0b". An empty version gives "a\0", which is distinct from the unversioned
    /// "a".
    /// </summary>
    private static string Key(string name, string? version) =>
        version is null ? name : name + "\0" + version;
}
