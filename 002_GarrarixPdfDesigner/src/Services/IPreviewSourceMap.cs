/*
 * Maps a source position to its preview page boxes, and a page point back to a nullable position.
 */
namespace Garrarix.Pdf.Designer.Services {
    using System.Collections.Generic;

    public interface IPreviewSourceMap {
        IReadOnlyList<PageBox> Locate(SourcePosition position);

        SourcePosition? HitTest(int pageNumber, double x, double y);
    }
}
