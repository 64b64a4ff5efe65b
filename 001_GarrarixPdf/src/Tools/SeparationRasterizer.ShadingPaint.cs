/*
 * Colours device pixels from an axial (type 2) or radial (type 3) shading. Each pixel centre is
 * mapped back through the inverted device transform and reduced to a parameter s. That parameter
 * is clamped or rejected by Extend, then rounded to one of 513 steps. The function is evaluated
 * once per step on first use and the ink converted through the owner's raster. Create must succeed
 * before At is called, and a failed evaluation warns the owner once for its step.
 */
namespace Garrarix.Pdf.Tools;

using System.Buffers;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Objects;

internal sealed partial class SeparationRasterizer {
    /// <summary>A shading evaluated as a function of position; pixels outside its geometry carry no ink.</summary>
    private sealed class ShadingPaint {
        /// <summary>
        /// s is quantised to Steps + 1 slots, 0 to 512, which is the length of both arrays below.
        /// </summary>
        private const int Steps = 512;

        private readonly int _type;

        /// <summary>
        /// x0 y0 x1 y1 for axial, x0 y0 r0 x1 y1 r1 for radial, as Create checks.
        /// </summary>
        private readonly double[]? _coords;

        private readonly bool _extendStart;

        private readonly bool _extendEnd;

        /// <summary>
        /// Domain ends; step k evaluates the function at t0 + (t1 - t0) k / 512.
        /// </summary>
        private readonly double _t0;

        private readonly double _t1;

        /// <summary>
        /// Maps device pixels back into shading space.
        /// </summary>
        private readonly PdfMatrix _inverse;

        private readonly PdfObject _function;

        private readonly InkColorSpace _space;

        private readonly SeparationRasterizer _owner;

        private readonly InkValue?[] _inks = new InkValue?[Steps + 1];

        /// <summary>
        /// Kept apart from _inks because a failed evaluation caches null too, so its warning is not
        /// repeated.
        /// </summary>
        private readonly bool[] _evaluated = new bool[Steps + 1];

        private ShadingPaint(int type, double[]? coords, bool extendStart, bool extendEnd, double t0, double t1,
            PdfMatrix inverse, PdfObject function, InkColorSpace space, SeparationRasterizer owner) {
            _type = type;
            _coords = coords;
            _extendStart = extendStart;
            _extendEnd = extendEnd;
            _t0 = t0;
            _t1 = t1;
            _inverse = inverse;
            _function = function;
            _space = space;
            _owner = owner;
        }

        /// <summary>
        ///     Reads an axial or radial shading; null for any other type, or when its geometry,
        ///     its function or the device transform is unusable.
        /// </summary>
        public static ShadingPaint? Create(SeparationRasterizer owner, PdfDictionary? shading,
            PdfDictionary? resources, PdfMatrix toDevice) {
            if (shading == null) {
                return null;
            }

            var type = shading.GetInt(PdfName.Of("ShadingType"), 0);
            var coords = InkFunctions.Numbers(shading.GetArray(PdfName.Of("Coords")), []);
            if (type is not (2 or 3) || coords.Length < (type == 2 ? 4 : 6) ||
                coords.Any(c => !double.IsFinite(c)) ||
                shading.Get(PdfName.Of("Function")) is not { } function ||
                !toDevice.TryInvert(out var inverse)) {
                return null;
            }

            var domain = InkFunctions.Numbers(shading.GetArray(PdfName.Of("Domain")), [0, 1]);
            var extend = shading.GetArray(PdfName.Of("Extend"));
            // Extend counts only as exactly two booleans; anything else leaves both ends
            // unextended.
            var extendStart = extend is { Count: 2 } && extend[0].Resolve() is PdfBoolean { Value: true };
            var extendEnd = extend is { Count: 2 } && extend[1].Resolve() is PdfBoolean { Value: true };
            var space = InkColorSpace.Parse(shading.Get(PdfName.Of("ColorSpace")), resources);
            // A missing or one-element Domain falls back to 0 and 1 for the missing ends.
            return new ShadingPaint(type, coords, extendStart, extendEnd,
                domain.Length > 0 ? domain[0] : 0, domain.Length > 1 ? domain[1] : 1, inverse, function, space,
                owner);
        }

        /// <summary>The ink at a device pixel's centre, or null where the shading is not defined.</summary>
        public InkValue? At(int x, int y) {
            var position = _inverse.Transform(new PdfPoint(x + 0.5, y + 0.5));
            double s;
            if (_type == 2) {
                var dx = _coords![2] - _coords[0];
                var dy = _coords[3] - _coords[1];
                var length = (dx * dx) + (dy * dy);
                // Coincident axis end points give no direction.
                if (length <= 0) {
                    return null;
                }

                // Projection onto the axis: from (0, 0) to (100, 0), the point (25, 10) gives s =
                // 2500 / 10000 = 0.25.
                s = ((position.X - _coords[0]) * dx + (position.Y - _coords[1]) * dy) / length;
            }
            else if (!Radial(position, out s)) {
                return null;
            }

            if (double.IsNaN(s)) {
                return null;
            }

            // Beyond either end, s clamps to that end only when it is extended.
            if (s < 0) {
                if (!_extendStart) {
                    return null;
                }

                s = 0;
            }
            else if (s > 1) {
                if (!_extendEnd) {
                    return null;
                }

                s = 1;
            }

            // s of 0.25 gives step 128 and, for Domain 0 to 1, t = 0.25.
            var step = (int)Math.Round(s * Steps);
            if (!_evaluated[step]) {
                _evaluated[step] = true;
                var t = _t0 + ((_t1 - _t0) * step / Steps);
                var outputs = InkFunctions.Evaluate(_function, t, _owner.FunctionSamples);
                if (outputs != null) {
                    _inks[step] = _space.ToInk(outputs, _owner._raster);
                }
                else {
                    _owner._warnings.Add(
                        "A shading function could not be evaluated; the pixels it colours were not measured.");
                }
            }

            return _inks[step];
        }

        /// <summary>
        ///     The larger parameter s with |p - c(s)| = r(s) and r(s) >= 0, where centre and radius run
        ///     from (x0, y0, r0) to (x1, y1, r1).
        /// </summary>
        private bool Radial(PdfPoint p, out double s) {
            var x0 = _coords![0];
            var y0 = _coords[1];
            var r0 = _coords[2];
            var x1 = _coords[3];
            var y1 = _coords[4];
            var r1 = _coords[5];
            var dx = x1 - x0;
            var dy = y1 - y0;
            var dr = r1 - r0;
            var px = p.X - x0;
            var py = p.Y - y0;
            // Substituting c(s) and r(s) gives a s² - 2 b s + c = 0 with these coefficients.
            var a = (dx * dx) + (dy * dy) - (dr * dr);
            var b = (px * dx) + (py * dy) + (r0 * dr);
            var c = (px * px) + (py * py) - (r0 * r0);
            // With a near zero the equation is linear, so s = c / (2b); if b is near zero as well,
            // there is no solution.
            if (Math.Abs(a) < 1e-12) {
                s = Math.Abs(b) < 1e-12 ? 0 : c / (2 * b);
                return Math.Abs(b) >= 1e-12 && r0 + (s * dr) >= 0 && Accept(s);
            }

            var discriminant = (b * b) - (a * c);
            if (discriminant < 0) {
                s = 0;
                return false;
            }

            var root = Math.Sqrt(discriminant);
            System.Runtime.CompilerServices.InlineArray2<double> roots = default;
            // Concentric circles at the origin, radius 0 to 10, point at distance 5: a = -100, b =
            // 0, c = 25, roots ±0.5, and the larger, 0.5, gives radius 5.
            roots[0] = Math.Max((b + root) / a, (b - root) / a);
            roots[1] = Math.Min((b + root) / a, (b - root) / a);
            foreach (var candidate in roots) {
                if (r0 + (candidate * dr) >= 0 && Accept(candidate)) {
                    s = candidate;
                    return true;
                }
            }

            s = 0;
            return false;
        }

        /// <summary>
        /// Lets Radial choose a root outside 0 to 1 only at an extended end; At then clamps it.
        /// </summary>
        private bool Accept(double s) => (s >= 0 || _extendStart) && (s <= 1 || _extendEnd);
    }
}
