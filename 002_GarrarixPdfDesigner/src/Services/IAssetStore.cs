namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// Stores the assets of a template, such as fonts and pictures.
/// </summary>
/// <remarks>
/// A store that cannot report sizes or list files keeps the default members, which report no size and list nothing.
/// </remarks>
public interface IAssetStore
{
    public const string FolderName = "assets";
    public const string FontFolderName = "fonts";

    /// <summary>Writes an asset and returns the path the template refers to it by, always <c>/</c>-separated.</summary>
    Task<string> SaveAsync(string templateFolder, string fileName, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default);

    /// <summary>
    /// Implementers must supply SaveAsync and ReadAsync. The other members have defaults.
    /// </summary>
    Task<byte[]> ReadAsync(string templateFolder, string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Null means the size is unknown, which is not the same as an empty file.
    /// </summary>
    Task<long?> SizeAsync(string templateFolder, string path, CancellationToken cancellationToken = default) => Task.FromResult<long?>(null);

    /// <summary>
    /// The default lists are empty, so a store without listing shows no files.
    /// </summary>
    Task<IReadOnlyList<string>> ListFontFilesAsync(string templateFolder, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<string>>([]);

    Task<IReadOnlyList<string>> ListPictureFilesAsync(string templateFolder, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<string>>([]);
}
