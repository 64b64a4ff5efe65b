namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// The desktop's asset store: pictures in the folder <c>assets</c> and fonts in the folder <c>fonts</c>
/// next to the template, referred to by paths relative to the template's folder.
/// </summary>
public sealed class FileAssetStore : IAssetStore
{
    private static readonly string[] FontExtensions = [".ttf", ".otf", ".ttc", ".otc", ".woff", ".woff2"];

    /// <inheritdoc />
    /// <remarks>A file of the same name with other content is kept: the new one gets a number, "logo 2.png".</remarks>
    public async Task<string> SaveAsync(string templateFolder, string fileName, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(templateFolder);
        ArgumentException.ThrowIfNullOrEmpty(fileName);
        var folder = Path.Combine(templateFolder, IAssetStore.FolderName);
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(fileName);
        for (var n = 2; File.Exists(Path.Combine(folder, name)); n++)
        {
            if ((await File.ReadAllBytesAsync(Path.Combine(folder, name), cancellationToken).ConfigureAwait(false)).AsSpan().SequenceEqual(content.Span))
            {
                return IAssetStore.FolderName + "/" + name;
            }
            name = Path.GetFileNameWithoutExtension(fileName) + " " + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + Path.GetExtension(fileName);
        }
        await File.WriteAllBytesAsync(Path.Combine(folder, name), content.ToArray(), cancellationToken).ConfigureAwait(false);
        return IAssetStore.FolderName + "/" + name;
    }

    /// <inheritdoc />
    /// <returns>The file's bytes, or null when there is no such file.</returns>
    public async Task<byte[]> ReadAsync(string templateFolder, string path, CancellationToken cancellationToken = default)
    {
        var file = FullPath(templateFolder, path);
        return File.Exists(file) ? await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false) : null!;
    }

    /// <inheritdoc />
    public Task<long?> SizeAsync(string templateFolder, string path, CancellationToken cancellationToken = default)
    {
        var file = new FileInfo(FullPath(templateFolder, path));
        return Task.FromResult<long?>(file.Exists ? file.Length : null);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ListFontFilesAsync(string templateFolder, CancellationToken cancellationToken = default)
        => Task.FromResult(List(templateFolder, IAssetStore.FontFolderName,
            name => FontExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)));

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ListPictureFilesAsync(string templateFolder, CancellationToken cancellationToken = default)
        => Task.FromResult(List(templateFolder, IAssetStore.FolderName,
            name => Editing.ImageImport.KindOf(name) == Editing.DroppedFileKind.Image));

    /// <summary>The files of one folder next to the template that <paramref name="take"/> keeps, as relative paths, by name.</summary>
    private static IReadOnlyList<string> List(string templateFolder, string folder, Func<string, bool> take)
    {
        var full = Path.Combine(templateFolder, folder);
        return Directory.Exists(full)
            ? Directory.EnumerateFiles(full).Select(Path.GetFileName).OfType<string>().Where(take)
                .Order(StringComparer.OrdinalIgnoreCase).Select(name => folder + "/" + name).ToList()
            : [];
    }

    /// <summary>Where a <c>/</c>-separated path relative to the template's folder lies on disk.</summary>
    private static string FullPath(string templateFolder, string path)
        => Path.Combine(templateFolder, path.Replace('/', Path.DirectorySeparatorChar));
}
