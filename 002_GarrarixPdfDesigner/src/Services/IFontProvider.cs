/*
 * Lists available fonts and opens a stream for a listed one.
 */
namespace Garrarix.Pdf.Designer.Services {
    using System.Collections.Generic;
    using System.IO;

    public interface IFontProvider {
        IReadOnlyList<FontFileInfo> GetFonts();

        Stream Open(FontFileInfo font);
    }
}
