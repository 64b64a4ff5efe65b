using Avalonia.Platform.Storage;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// The desktop file service. A file is remembered as a <em>bookmark</em>, which can be
/// persisted and opened again the next time the app runs.
/// </summary>
/// <remarks>
/// <para>
/// Everything here resolves the top level <em>when it is needed</em>, because the service is
/// built before the window it will later ask for.
/// </para>
/// </remarks>
public sealed class StorageProviderFileService : IFileService
{
    /// <summary>
    /// 64 MiB. Anything larger is refused before its bytes are ever read.
    /// </summary>
    public const long DefaultMaxOpenBytes = 64L * 1024 * 1024;

    private readonly ITopLevelAccessor topLevel;
    private readonly long maxOpenBytes;

    /// <param name="maxOpenBytes">
    /// How big a file <see cref="OpenAsync"/> will read into memory; anything larger is
    /// refused up front.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxOpenBytes"/> is not positive.</exception>
    public StorageProviderFileService(ITopLevelAccessor topLevel, long maxOpenBytes = DefaultMaxOpenBytes)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxOpenBytes);

        this.topLevel = topLevel;
        this.maxOpenBytes = maxOpenBytes;
    }

    /// <inheritdoc />
    public async Task<OpenedFile?> OpenAsync(DesignerFileType fileType, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fileType);

        var provider = StorageProvider();
        if (!provider.CanOpen)
            return null;

        // The cancellation token is not given to the picker. It only takes effect once a file has
        // been chosen and is being read.
        var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [ToFilter(fileType)],
        }).ConfigureAwait(true);

        // The picker allows only one file, so only the first entry is read. An empty list means
        // the picker was dismissed, which gives null rather than an error.
        return picked.Count == 0 ? null : await ReadAsync(picked[0], cancellationToken).ConfigureAwait(true);
    }

    /// <inheritdoc />
    public async Task<OpenedFile?> OpenBookmarkAsync(string bookmark, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(bookmark);

        var file = await FindAsync(bookmark).ConfigureAwait(true);
        return file is null ? null : await ReadAsync(file, cancellationToken).ConfigureAwait(true);
    }

    /// <inheritdoc />
    public async Task<SavedFile?> SaveAsync(
        DesignerFileType fileType,
        string suggestedName,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fileType);
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedName);

        var provider = StorageProvider();
        if (!provider.CanSave)
            return null;

        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedName,
            DefaultExtension = fileType.Patterns.Count > 0 ? fileType.Patterns[0].TrimStart('*', '.') : null,
            FileTypeChoices = [ToFilter(fileType)],
            ShowOverwritePrompt = true,
        }).ConfigureAwait(true);

        if (file is null)
            return null;

        using (file)
        {
            await WriteAsync(file, content, cancellationToken).ConfigureAwait(true);
            var name = file.Name;
            // Folder and bookmark are looked up while the file is still held. Either can come back
            // null without failing the save. A null bookmark means the saved file cannot be
            // reached again through SaveToBookmarkAsync.
            var (folder, bookmark) = (await FolderOfAsync(file).ConfigureAwait(true), await BookmarkOfAsync(file).ConfigureAwait(true));
            return new SavedFile(name, folder, bookmark);
        }
    }

    /// <inheritdoc />
    public async Task<bool> SaveToBookmarkAsync(string bookmark, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(bookmark);

        // A bookmark that no longer resolves writes nothing and answers false.
        var file = await FindAsync(bookmark).ConfigureAwait(true);
        if (file is null)
            return false;

        using (file)
        {
            await WriteAsync(file, content, cancellationToken).ConfigureAwait(true);
            return true;
        }
    }

    /// <inheritdoc />
    public async Task<DateTimeOffset?> GetModifiedAsync(string bookmark, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(bookmark);

        var file = await FindAsync(bookmark).ConfigureAwait(true);
        if (file is null)
            return null;

        // Unlike ModifiedOfAsync, platform errors here reach the caller.
        using (file)
            return (await file.GetBasicPropertiesAsync().ConfigureAwait(true)).DateModified;
    }

    /// <inheritdoc />
    public async Task WriteAssetAsync(string folder, string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentException.ThrowIfNullOrEmpty(path);

        // Only a folder known by its full path can be written to; a folder known only by its
        // name gives no place to write.
        if (!Path.IsPathRooted(folder))
            throw new IOException("The template's folder '" + folder + "' cannot be written to.");

        var target = Path.GetFullPath(Path.Combine(folder, path));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await File.WriteAllBytesAsync(target, content, cancellationToken).ConfigureAwait(true);
    }

    private async Task<IStorageFile?> FindAsync(string bookmark)
    {
        var provider = StorageProvider();
        // When the provider cannot open files, every bookmark is treated as unresolvable. Callers
        // then see null or false, not an exception.
        return provider.CanOpen ? await provider.OpenFileBookmarkAsync(bookmark).ConfigureAwait(true) : null;
    }

    private async Task<OpenedFile> ReadAsync(IStorageFile file, CancellationToken cancellationToken)
    {
        byte[] bytes;
        // The stream is disposed before the detail lookups below, so the file is no longer being
        // read while they run.
        var stream = await file.OpenReadAsync().ConfigureAwait(true);
        await using (stream.ConfigureAwait(true))
        {
            // The ceiling is enforced on the stream itself.
            bytes = await LimitedStreamReader.ReadAllAsync(stream, file.Name, maxOpenBytes, cancellationToken)
                .ConfigureAwait(true);
        }

        // The bytes are already read at this point. Each detail below falls back to null on its
        // own, so none of them can undo the open.
        return new OpenedFile(file.Name, bytes)
        {
            Folder = await FolderOfAsync(file).ConfigureAwait(true),
            Bookmark = await BookmarkOfAsync(file).ConfigureAwait(true),
            Modified = await ModifiedOfAsync(file).ConfigureAwait(true),
        };
    }

    private static async Task WriteAsync(IStorageFile file, ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
    {
        await using var stream = await file.OpenWriteAsync().ConfigureAwait(true);

        // A file picked for writing is not guaranteed to arrive empty; saving shorter bytes
        // over a longer file must not leave the old tail behind.
        if (stream.CanSeek)
            stream.SetLength(0);

        await stream.WriteAsync(content, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// A real path's folder if there is one, otherwise the name of the containing folder.
    /// Folder access is a detail, so it never fails the open.
    /// </summary>
    private static async Task<string?> FolderOfAsync(IStorageFile file)
    {
        // A local path gives the full directory. Otherwise only the parent folder's name is known,
        // not a path. For a root path, GetDirectoryName returns null.
        if (file.TryGetLocalPath() is { } path)
            return Path.GetDirectoryName(path);

        try
        {
            using var parent = await file.GetParentAsync().ConfigureAwait(true);
            return parent?.Name;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// None of these details is essential to having opened the file, so each falls back to
    /// nothing when the platform cannot answer.
    /// </summary>
    private static async Task<string?> BookmarkOfAsync(IStorageFile file)
    {
        // Files the platform cannot bookmark skip the call entirely instead of relying on the
        // catch.
        if (!file.CanBookmark)
            return null;

        try
        {
            return await file.SaveBookmarkAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static async Task<DateTimeOffset?> ModifiedOfAsync(IStorageFile file)
    {
        try
        {
            return (await file.GetBasicPropertiesAsync().ConfigureAwait(true)).DateModified;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing top level throws, but a provider that cannot open or save makes the public methods
    /// return null or false. Callers need to handle both outcomes.
    /// </summary>
    private IStorageProvider StorageProvider() =>
        topLevel.TopLevel?.StorageProvider
        ?? throw new InvalidOperationException("The app has no window or browser view yet.");

    /// <summary>
    /// The open and save pickers share this one filter.
    /// </summary>
    private static FilePickerFileType ToFilter(DesignerFileType fileType) => new(fileType.Name)
    {
        Patterns = fileType.Patterns,
        MimeTypes = fileType.MimeTypes,
    };
}
