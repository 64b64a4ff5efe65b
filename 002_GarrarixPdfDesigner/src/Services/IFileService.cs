namespace Garrarix.Pdf.Designer.Services {
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Bookmarks are opaque strings, passed back unchanged to reach a file again.
    /// </summary>
    public interface IFileService {
        Task<OpenedFile> OpenAsync(DesignerFileType fileType, CancellationToken cancellationToken = default);

        Task<OpenedFile> OpenBookmarkAsync(string bookmark, CancellationToken cancellationToken = default);

        Task<SavedFile> SaveAsync(DesignerFileType fileType, string suggestedName, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reports success as a bool instead of returning a SavedFile like SaveAsync.
        /// </summary>
        Task<bool> SaveToBookmarkAsync(string bookmark, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default);

        /// <summary>
        /// Nullable, so callers must handle a missing modification time.
        /// </summary>
        Task<DateTimeOffset?> GetModifiedAsync(string bookmark, CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes a file the template refers to, at <paramref name="path"/> inside the template's
        /// <paramref name="folder"/>. A folder that cannot be written to throws <see cref="System.IO.IOException"/>.
        /// </summary>
        Task WriteAssetAsync(string folder, string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default);
    }
}
