namespace Garrarix.Pdf.Tools;

using System.Buffers;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Objects;

internal sealed partial class SeparationRasterizer {
    private sealed partial class PathBuilder {
        private readonly List<(List<PdfPoint> Points, bool Closed)> _subpaths = [];

        /// <summary>The pending path, flattened into its polygons; subpaths of two points or fewer never rasterize and are dropped.</summary>
        public List<List<PdfPoint>> Polygons() => [.. _subpaths.Where(s => s.Points.Count > 2).Select(s => s.Points)];

        /// <summary>
        /// _current is reset along with the list, so no reference to a discarded subpath survives.
        /// </summary>
        public void Clear() {
            _subpaths.Clear();
            _current = null;
        }

        private static double Distance(PdfPoint a, PdfPoint b) =>
            Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));
    }
}
