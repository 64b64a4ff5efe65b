using System;
using System.Collections.Generic;
using System.IO;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>A font provider with nothing in it, for platforms with no font files.</summary>
/// <remarks>
/// The desktop hands the designer the operating system's fonts; the phones
/// do not let an application list those, so there this provider offers none.
/// </remarks>
public sealed class EmptyFontProvider : IFontProvider
{
    /// <inheritdoc />
    public IReadOnlyList<FontFileInfo> GetFonts() => Array.Empty<FontFileInfo>();

    /// <inheritdoc />
    public Stream Open(FontFileInfo font)
    {
        // Rejecting null first gives ArgumentNullException instead of a failure on font.Name. Any
        // real font then gets FileNotFoundException, since GetFonts lists none.
        ArgumentNullException.ThrowIfNull(font);
        throw new FileNotFoundException("This platform offers no font files.", font.Name);
    }
}
