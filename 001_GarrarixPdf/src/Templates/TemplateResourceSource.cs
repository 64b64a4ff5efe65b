namespace Garrarix.Pdf.Templates;

/// <summary>
/// Reads the resources of one scheme of a <see cref="SchemeTemplateResolver"/>: given the path after <c>scheme://</c>,
/// the bytes, or null when there is no such resource.
/// </summary>
public delegate ValueTask<ReadOnlyMemory<byte>?> TemplateResourceSource(string path, CancellationToken cancellationToken);
