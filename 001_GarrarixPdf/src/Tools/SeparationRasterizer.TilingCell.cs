namespace Garrarix.Pdf.Tools;

using System.Buffers;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Objects;

internal sealed partial class SeparationRasterizer {
    private sealed record TilingCell(double Coverage, IReadOnlyList<(string Plate, double Strength)> Plates) {
        // The four process planes always count as present; each plate adds its own plane at its strongest strength.
        public InkValue ToInk(InkRaster raster) {
            // Indices stay in Plates order, so plates[i] and Plates[i] describe the same plate.
            var plates = Plates.Select(p => raster.PlaneOf(p.Plate)).ToList();
            var total = new double[raster.PlaneCount];
            var present = new bool[raster.PlaneCount];

            for (var p = 0; p < 4 && p < present.Length; p++) {
                present[p] = true;
            }

            for (var i = 0; i < plates.Count; i++) {
                // A plate listed twice keeps its greater strength rather than the sum; Coverage
                // plays no part here.
                total[plates[i]] = Math.Max(total[plates[i]], Plates[i].Strength);
                present[plates[i]] = true;
            }

            return new InkValue(total, present, false);
        }
    }
}
