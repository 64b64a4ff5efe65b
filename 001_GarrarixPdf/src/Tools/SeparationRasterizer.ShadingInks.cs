/*
 * Holds the inks of one shading fill in one colour space, keyed by four long values, with
 * MaxEntries fixed at 65,536.
 */
namespace Garrarix.Pdf.Tools;

using System.Buffers;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Objects;

internal sealed partial class SeparationRasterizer {
    /// <summary>Ink cache for one shading fill.</summary>
    private sealed partial class ShadingInks(InkColorSpace space, SeparationRasterizer owner) {
        private const int MaxEntries = 65536;

        private readonly Dictionary<(long, long, long, long), InkValue> _inks = [];
    }
}
