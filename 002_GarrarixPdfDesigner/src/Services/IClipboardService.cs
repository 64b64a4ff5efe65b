using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// What the system clipboard holds, as text, as rich text or as files.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// The plain text of the clipboard, if it holds any.
    /// </summary>
    Task<string?> GetTextAsync();

    /// <summary>
    /// The rich text of the selection, as the HTML format, if the copied fragment carries any.
    /// </summary>
    Task<string?> GetHtmlAsync()
    {
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Stores the plain text of a selection.
    /// </summary>
    Task SetTextAsync(string text);

    /// <summary>
    /// The files of the clipboard, if it holds any. Those too large, or offered as not a real
    /// file, are left out.
    /// </summary>
    Task<IReadOnlyList<OpenedFile>> GetFilesAsync()
    {
        return Task.FromResult<IReadOnlyList<OpenedFile>>([]);
    }
}
