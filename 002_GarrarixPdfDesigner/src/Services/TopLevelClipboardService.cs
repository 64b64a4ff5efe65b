using System.Runtime.InteropServices;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// The clipboard of the current top level. Clipboard data is often foreign: a Windows
/// clipboard format can fail with a COM error, so reads answer "nothing" rather than throw.
/// </summary>
public sealed class TopLevelClipboardService : IClipboardService
{
    private readonly ITopLevelAccessor topLevel;

    public TopLevelClipboardService(ITopLevelAccessor topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        this.topLevel = topLevel;
    }

    /// <inheritdoc />
    public async Task<string?> GetTextAsync()
    {
        try
        {
            return await (topLevel.TopLevel?.Clipboard?.TryGetTextAsync() ?? Task.FromResult<string?>(null)).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or NotImplementedException or ArgumentException or COMException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<string?> GetHtmlAsync()
    {
        if (topLevel.TopLevel?.Clipboard is not { } clipboard)
            return null;

        try
        {
            // Takes the first format whose identifier contains "html" in any case, such as
            // "text/html". It is then read back as a string under that exact identifier.
            var format = (await clipboard.GetDataFormatsAsync().ConfigureAwait(true))
                .FirstOrDefault(f => f.Identifier.Contains("html", StringComparison.OrdinalIgnoreCase));

            return format is null
                ? null
                : await clipboard.TryGetValueAsync(DataFormat.CreateStringPlatformFormat(format.Identifier)).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or NotImplementedException or ArgumentException or COMException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// File references first, then PNG data, then a bitmap — each of which must answer
    /// "nothing pasted" rather than an exception.
    /// </remarks>
    public async Task<IReadOnlyList<OpenedFile>> GetFilesAsync()
    {
        if (topLevel.TopLevel?.Clipboard is not { } clipboard)
            return [];

        try
        {
            var formats = await clipboard.GetDataFormatsAsync().ConfigureAwait(true);

            // If files are present and at least one can be read, the image formats are never
            // consulted.
            if (formats.Contains(DataFormat.File))
            {
                var items = await clipboard.TryGetFilesAsync().ConfigureAwait(true);
                if (items is { Length: > 0 })
                {
                    var files = await TransferredFiles.ReadAllAsync(items).ConfigureAwait(true);
                    // When none of the referenced files could be read, the method falls through to
                    // the image formats.
                    if (files.Count > 0)
                        return files;
                }
            }

            // The same PNG can appear under more than one name, so every PNG-flavoured format
            // gets a look before anything is converted.
            foreach (var format in formats.Where(f => TransferredFiles.IsPngFormat(f.Identifier)))
            {
                var bytes = await clipboard.TryGetValueAsync(DataFormat.CreateBytesPlatformFormat(format.Identifier)).ConfigureAwait(true);
                // Empty payloads are skipped, and the first non-empty PNG wins.
                if (bytes is { Length: > 0 })
                    return [new OpenedFile("Pasted image.png", bytes)];
            }

            // A plain bitmap is re-encoded as PNG, so every pasted image has the same name and
            // format.
            if (formats.Contains(DataFormat.Bitmap) && await clipboard.TryGetBitmapAsync().ConfigureAwait(true) is { } bitmap)
                return [new OpenedFile("Pasted image.png", TransferredFiles.ToPng(bitmap))];
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return [];
        }

        return [];
    }

    /// <inheritdoc />
    public async Task SetTextAsync(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Without a clipboard the text is dropped silently.
        if (topLevel.TopLevel?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text).ConfigureAwait(true);
    }
}
