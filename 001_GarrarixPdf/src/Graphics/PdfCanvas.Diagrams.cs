/*
 * Draws content through a perspective map (a homography) by cutting it into triangles, each
 * painted with its own affine approximation. XObjects, shadings and raw operators are wrapped in
 * form XObjects. Their local extent comes from the object itself, from the clip, or from a
 * projection's bounds. EmitMesh subdivides that rectangle while a cell's affine fit strays beyond
 * tolerance or touches the camera plane, then clips to each triangle and paints it under a cm. A
 * piece budget shared along the chain of nested projections caps the depth: MeshDepth picks the
 * depth by a counting dry run, and EmitMesh charges what was drawn to every level. Text is
 * captured between BeginTextCapture and EndTextCapture, which must be paired, then redrawn as a
 * meshed group or as outlines, with invisible characters laid alongside so extraction still finds
 * them.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using Garrarix.Pdf.Objects;

using Garrarix.Pdf.Content;

namespace Garrarix.Pdf.Graphics;

public sealed partial class PdfCanvas
{
    private void ProjectXObject(PdfXObject xObject)
    {
        // Warped images try a direct warp first; if warping is off or TryWarp fails, they fall
        // through to the mesh like any other XObject.
        if (xObject is PdfImageXObject warped && _projection!.Options.Images == PdfImageProjection.Warp && TryWarp(warped))
        {
            return;
        }

        // An image always fills the unit square of its own space, so that square is what gets
        // subdivided. A form's extent is its bounding box carried through its own matrix. Any
        // other kind needs LocalRegion, which can throw.
        PdfRectangle region = xObject switch
        {
            PdfImageXObject => new PdfRectangle(0, 0, 1, 1),
            PdfFormXObject form => Bounds(form.Matrix, form.BoundingBox),
            _ => LocalRegion("an XObject of an unknown kind")
        };
        EmitMesh(xObject, region, _projection!.Combined(_state.Ctm));
    }

    private void ProjectShading(PdfShading shading)
    {
        PdfRectangle region = LocalRegion("a shading painted over the clipping region");
        // A shading fill has no extent of its own, so it is painted into a form the size of the
        // clip's local bounds, and that form is meshed like an XObject.
        var inner = new PdfFormXObject(region);
        inner.Canvas.PaintShading(shading);
        EmitMesh(inner, region, _projection!.Combined(_state.Ctm));
    }

    private void ProjectRaw(ReadOnlySpan<byte> operators)
    {
        PdfRectangle region = LocalRegion("raw content");
        var inner = new PdfFormXObject(region);
        // Each resource keeps the name it has on this page, because the raw operators refer to
        // resources by those names.
        foreach ((PdfResource resource, PdfName outerName) in Resources.Entries)
        {
            inner.Canvas.Resources.Adopt(resource, outerName);
        }
        inner.Canvas.Raw(operators);
        EmitMesh(inner, region, _projection!.Combined(_state.Ctm));
    }

    /// <summary>
    /// Finds the extent, in current user space, of content that has none. It tries the clip box
    /// mapped back through the inverse of the combined map, then each projection's Bounds from
    /// innermost outward. A step that yields no area moves on to the next, and the method throws
    /// when none does.
    /// </summary>
    private PdfRectangle LocalRegion(string what)
    {
        Projection innermost = _projection!;

        // The innermost clipping region takes precedence: it is the region the page is clipped to.
        if (innermost.ClipBox is { } box && TryInvert(innermost.Combined(_state.Ctm), out Homography inverse))
        {
            PdfRectangle local = Bounds(inverse, box);
            if (local.Width > 0 && local.Height > 0)
            {
                return local;
            }
        }

        for (Projection? projection = innermost; projection is not null; projection = projection.Outer)
        {
            // The product of the CTM and EntryInverse is inverted and carries the Bounds rectangle
            // into current user space; a singular product skips that projection.
            if (projection.Options.Bounds is { } print &&
                (_state.Ctm * projection.EntryInverse).TryInvert(out PdfMatrix flat))
            {
                PdfRectangle local = Bounds(flat, print);
                if (local.Width > 0 && local.Height > 0)
                {
                    return local;
                }
            }
        }

        throw new InvalidOperationException(
            $"Drawing {what} in perspective needs to know its extent: clip it to a path first, or pass " +
            $"{nameof(PdfProjectionOptions)}.{nameof(PdfProjectionOptions.Bounds)} to {nameof(Transform3D)}.");
    }

    /// <summary>
    /// Axis-aligned box around the four transformed corners; for example, a quarter-turn rotation
    /// of a 2-by-1 box gives a 1-by-2 box.
    /// </summary>
    private static PdfRectangle Bounds(PdfMatrix matrix, PdfRectangle box)
    {
        PdfPoint a = matrix.Transform(new PdfPoint(box.Left, box.Bottom));
        PdfPoint b = matrix.Transform(new PdfPoint(box.Right, box.Bottom));
        PdfPoint c = matrix.Transform(new PdfPoint(box.Right, box.Top));
        PdfPoint d = matrix.Transform(new PdfPoint(box.Left, box.Top));
        return new PdfRectangle(
            Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)),
            Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)), Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)));
    }

    /// <summary>
    /// A homography keeps straight edges straight, so the four mapped corners bound the mapped
    /// rectangle as long as it does not cross the plane where W is zero.
    /// </summary>
    private static PdfRectangle Bounds(Homography map, PdfRectangle box)
    {
        PdfPoint a = map.Map(box.Left, box.Bottom);
        PdfPoint b = map.Map(box.Right, box.Bottom);
        PdfPoint c = map.Map(box.Right, box.Top);
        PdfPoint d = map.Map(box.Left, box.Top);
        return new PdfRectangle(
            Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)),
            Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)), Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)));
    }

    /// <summary>
    /// Inverts by cofactors: c00, c01 and c02 are the first row's cofactors, det is expanded along
    /// that row, and each inverse entry is a transposed cofactor divided by det. A zero or
    /// non-finite determinant returns false with the identity in inverse.
    /// </summary>
    private static bool TryInvert(Homography h, out Homography inverse)
    {
        double c00 = h.M22 * h.M33 - h.M23 * h.M32;
        double c01 = h.M23 * h.M31 - h.M21 * h.M33;
        double c02 = h.M21 * h.M32 - h.M22 * h.M31;
        double det = h.M11 * c00 + h.M12 * c01 + h.M13 * c02;
        if (det == 0 || !double.IsFinite(det))
        {
            inverse = Homography.Identity;
            return false;
        }

        double scale = 1 / det;
        inverse = new Homography(
            c00 * scale, (h.M13 * h.M32 - h.M12 * h.M33) * scale, (h.M12 * h.M23 - h.M13 * h.M22) * scale,
            c01 * scale, (h.M11 * h.M33 - h.M13 * h.M31) * scale, (h.M13 * h.M21 - h.M11 * h.M23) * scale,
            c02 * scale, (h.M12 * h.M31 - h.M11 * h.M32) * scale, (h.M11 * h.M22 - h.M12 * h.M21) * scale);
        return true;
    }

    /// <summary>
    /// Subdivides region, given in xObject's space, under map and paints every piece. budget names
    /// the projection whose options and piece budget apply when this canvas is drawing a group on
    /// that projection's behalf. A region without area draws nothing and spends nothing.
    /// </summary>
    private void EmitMesh(PdfXObject xObject, PdfRectangle region, Homography map, Projection? budget = null)
    {
        if (region.Width <= 0 || region.Height <= 0)
        {
            return;
        }

        if (_projection is not null && (PaintParams.SoftMasked || PaintParams.FillAlpha < 1 || PaintParams.StrokeAlpha < 1))
        {
            // A soft mask paints with its own alpha and opacity does not reach it, so the piece
            // must composite as a whole.
            var group = new PdfFormXObject(EmittedBox(map, region)) { Group = new PdfTransparencyGroup(null, false, false) };
            // Passing this projection as budget makes the group's canvas mesh with this
            // projection's options and charge the same budget.
            group.Canvas.EmitMesh(xObject, region, map, _projection);
            Name(Resources.GetName(group));
            Operator("Do"u8);
            return;
        }

        Projection projection = budget ?? _projection!;
        PdfProjectionOptions options = projection.Options;
        int limit = MeshDepth(projection, map, region);
        PdfName name = Resources.GetName(xObject);
        // MeshCell returns the triangles actually drawn, which can be fewer than MeshDepth planned
        // because degenerate triangles are skipped.
        long emitted = MeshCell(name, map, options, limit, region.Left, region.Bottom, region.Right, region.Top, 0);

        // Every enclosing projection is charged, so nested Transform3D scopes draw from one shared
        // budget.
        for (Projection? up = projection; up is not null; up = up.Outer)
        {
            up.PiecesLeft -= emitted;
        }
    }

    /// <summary>
    /// Picks the subdivision limit: the least depth at which every cell meets the tolerance, within
    /// the smallest PiecesLeft found along the projection chain.
    /// </summary>
    private static int MeshDepth(Projection projection, Homography map, PdfRectangle region)
    {
        PdfProjectionOptions options = projection.Options;
        long cap = long.MaxValue;
        for (Projection? scope = projection; scope is not null; scope = scope.Outer)
        {
            cap = Math.Min(cap, scope.PiecesLeft);
        }

        int maximum = options.MaxMeshDepth;
        // At depth n there are at most 2^n cells of two triangles each, so 2 << n pieces; for
        // example, depth 10 needs 2048. When the budget covers that worst case, the full depth is
        // taken without counting.
        if (2L << maximum <= cap)
        {
            return maximum;
        }

        // Take the least depth at which no piece is forced; once a depth needs more pieces than
        // the budget holds, fall back to the depth before it.
        double coarse = 0;
        // Each pass is a dry run with limit n. forced records whether some cell reached the limit
        // still above tolerance, and error holds the largest deviation left in the cells that
        // would be drawn.
        for (int n = 0; n <= maximum; n++)
        {
            bool forced = false;
            double error = 0;
            if (CountPieces(map, options.Tolerance, n, cap, region.Left, region.Bottom, region.Right, region.Top, 0, ref forced, ref error) > cap)
            {
                if (!projection.Warned && options.OnWarning is { } warn)
                {
                    projection.Warned = true;
                    // coarse is the error measured at depth n-1, the depth actually returned; at n
                    // zero the fallback is depth zero itself, so that pass's error is reported.
                    double actual = n == 0 ? error : coarse;
                    warn("Transform3D used up its budget of " + options.MaxMeshPieces.ToString(CultureInfo.InvariantCulture) +
                        " mesh pieces; content is drawn with coarser pieces, off by up to " +
                        actual.ToString("0.###", CultureInfo.InvariantCulture) + " pt instead of " +
                        options.Tolerance.ToString("0.###", CultureInfo.InvariantCulture) + " pt.");
                }

                return Math.Max(0, n - 1);
            }

            if (!forced)
            {
                return n;
            }

            coarse = error;
        }

        return maximum;
    }

    /// <summary>
    /// Mirrors MeshCell without drawing. A cell within tolerance counts two triangles; a cell at
    /// the limit counts two, or none if behind the camera; any other cell is split and both halves
    /// counted. The right half gets only the budget the left half left over, and a half that
    /// exceeds cap ends the walk at once.
    /// </summary>
    private static long CountPieces(
        Homography map, double tolerance, int limit, long cap, double x0, double y0, double x1, double y1, int depth,
        ref bool forced, ref double error)
    {
        bool behind = IsBehind(map, x0, y0, x1, y1);
        PdfPoint d00 = map.Map(x0, y0), d10 = map.Map(x1, y0), d11 = map.Map(x1, y1), d01 = map.Map(x0, y1);
        // A cell behind the camera gets infinite error, so it is never accepted and keeps
        // splitting until the limit.
        double measured = behind ? double.PositiveInfinity : MeshError(map, x0, y0, x1, y1, d00, d10, d11, d01);
        if (measured <= tolerance)
        {
            error = Math.Max(error, measured);
            return 2;
        }

        if (depth >= limit)
        {
            forced = true;
            if (!behind)
            {
                // A piece behind the camera is never drawn, so neither its cost nor its error counts.
                error = Math.Max(error, measured);
            }

            return behind ? 0 : 2;
        }

        ((double a0, double b0, double a1, double b1), (double a2, double b2, double a3, double b3)) = SplitCell(x0, y0, x1, y1, d00, d10, d11, d01);
        long left = CountPieces(map, tolerance, limit, cap, a0, b0, a1, b1, depth + 1, ref forced, ref error);
        if (left > cap)
        {
            return left;
        }

        return left + CountPieces(map, tolerance, limit, cap - left, a2, b2, a3, b3, depth + 1, ref forced, ref error);
    }

    /// <summary>
    /// A cell counts as behind when any one corner has W at or below about 1e-5, that is, at or
    /// behind the camera plane, where the mapped point cannot be used.
    /// </summary>
    private static bool IsBehind(Homography map, double x0, double y0, double x1, double y1)
        => map.W(x0, y0) <= 9.999999999999999e-6 || map.W(x1, y0) <= 9.999999999999999e-6 ||
           map.W(x1, y1) <= 9.999999999999999e-6 || map.W(x0, y1) <= 9.999999999999999e-6;

    /// <summary>
    /// Halves the cell across its longer side as seen after mapping, comparing the summed mapped
    /// lengths of the bottom and top edges with those of the left and right edges. For example, 40
    /// plus 40 against 10 plus 10 splits x at its middle, and a tie also splits x.
    /// </summary>
    private static ((double, double, double, double) A, (double, double, double, double) B) SplitCell(
        double x0, double y0, double x1, double y1, PdfPoint d00, PdfPoint d10, PdfPoint d11, PdfPoint d01)
    {
        double widthError = Distance(d00, d10) + Distance(d01, d11);
        double heightError = Distance(d00, d01) + Distance(d10, d11);
        if (widthError >= heightError)
        {
            double middle = (x0 + x1) / 2;
            return ((x0, y0, middle, y1), (middle, y0, x1, y1));
        }

        double center = (y0 + y1) / 2;
        return ((x0, y0, x1, center), (x0, center, x1, y1));
    }

    /// <summary>
    /// Uses the same split rule and condition as CountPieces, so with the same limit it reaches the
    /// same cells. A behind cell is split until the limit and then dropped. Each kept cell is drawn
    /// as two triangles sharing the diagonal from (x0,y0) to (x1,y1).
    /// </summary>
    private int MeshCell(
        PdfName name, Homography map, PdfProjectionOptions options, int limit, double x0, double y0, double x1, double y1, int depth)
    {
        bool behind = IsBehind(map, x0, y0, x1, y1);
        PdfPoint d00 = map.Map(x0, y0), d10 = map.Map(x1, y0), d11 = map.Map(x1, y1), d01 = map.Map(x0, y1);

        if (depth < limit && (behind || MeshError(map, x0, y0, x1, y1, d00, d10, d11, d01) > options.Tolerance))
        {
            ((double a0, double b0, double a1, double b1), (double a2, double b2, double a3, double b3)) = SplitCell(x0, y0, x1, y1, d00, d10, d11, d01);
            return MeshCell(name, map, options, limit, a0, b0, a1, b1, depth + 1)
                 + MeshCell(name, map, options, limit, a2, b2, a3, b3, depth + 1);
        }

        if (behind)
        {
            return 0;
        }

        int emitted = 0;
        if (EmitPiece(name, new PdfPoint(x0, y0), new PdfPoint(x1, y0), new PdfPoint(x1, y1), d00, d10, d11, options.SeamOverlap))
        {
            emitted++;
        }

        if (EmitPiece(name, new PdfPoint(x0, y0), new PdfPoint(x1, y1), new PdfPoint(x0, y1), d00, d11, d01, options.SeamOverlap))
        {
            emitted++;
        }

        return emitted;
    }

    /// <summary>
    /// Fits an affine map to each triangle through its three mapped corners and measures, in device
    /// space, how far the homography lands from that fit at the edge midpoints and the centroid.
    /// The corners agree by construction and are not sampled. The diagonal's midpoint is shared, so
    /// it is sampled once, and a triangle whose fit fails adds nothing.
    /// </summary>
    private static double MeshError(
        Homography map, double x0, double y0, double x1, double y1, PdfPoint d00, PdfPoint d10, PdfPoint d11, PdfPoint d01)
    {
        double error = 0;
        if (Homography.Affine(new PdfPoint(x0, y0), new PdfPoint(x1, y0), new PdfPoint(x1, y1), d00, d10, d11) is { } lower)
        {
            error = Math.Max(error, SampleError(map, lower, (x0 + x1) / 2, y0));
            error = Math.Max(error, SampleError(map, lower, x1, (y0 + y1) / 2));
            error = Math.Max(error, SampleError(map, lower, (x0 + x1) / 2, (y0 + y1) / 2));
            // Centroid of (x0,y0), (x1,y0) and (x1,y1).
            error = Math.Max(error, SampleError(map, lower, (2 * x1 + x0) / 3, (2 * y0 + y1) / 3));
        }

        if (Homography.Affine(new PdfPoint(x0, y0), new PdfPoint(x1, y1), new PdfPoint(x0, y1), d00, d11, d01) is { } upper)
        {
            error = Math.Max(error, SampleError(map, upper, (x0 + x1) / 2, y1));
            error = Math.Max(error, SampleError(map, upper, x0, (y0 + y1) / 2));
            error = Math.Max(error, SampleError(map, upper, (2 * x0 + x1) / 3, (2 * y1 + y0) / 3));
        }

        return error;
    }

    private static double SampleError(Homography map, PdfMatrix affine, double x, double y)
        => Distance(map.Map(x, y), affine.Transform(new PdfPoint(x, y)));

    private static double Distance(PdfPoint a, PdfPoint b) => (a - b).Length;

    /// <summary>
    /// Draws one triangle: it clips to the mapped triangle, grown by overlap so that neighbours
    /// meet without hairline gaps, then sets the affine map sending the source triangle onto it and
    /// paints the XObject. It returns false, drawing nothing, when no fit exists or the fit is near
    /// singular.
    /// </summary>
    private bool EmitPiece(
        PdfName name, PdfPoint s0, PdfPoint s1, PdfPoint s2, PdfPoint d0, PdfPoint d1, PdfPoint d2, double overlap)
    {
        if (Homography.Affine(s0, s1, s2, d0, d1, d2) is not { } a || Math.Abs(a.Determinant) < 1e-12)
        {
            return false;
        }

        // The sign of this cross product is the mapped triangle's winding: +1 counter-clockwise,
        // -1 clockwise, 0 collinear. Grow needs it to tell outward from inward.
        int orientation = Math.Sign((d1.X - d0.X) * (d2.Y - d0.Y) - (d1.Y - d0.Y) * (d2.X - d0.X));
        // Each corner is grown between its neighbours in cyclic order, so d0 sits between d2 and
        // d1.
        PdfPoint c = Grow(d2, d0, d1, orientation, overlap);
        PdfPoint m = Grow(d0, d1, d2, orientation, overlap);
        PdfPoint f = Grow(d1, d2, d0, orientation, overlap);

        // q and Q confine the clip and the cm to this one piece.
        Operator("q"u8);
        Emit("m"u8, [Clamp(c.X), Clamp(c.Y)]);
        Emit("l"u8, [Clamp(m.X), Clamp(m.Y)]);
        Emit("l"u8, [Clamp(f.X), Clamp(f.Y)]);
        Operator("h"u8);
        Operator("W"u8);
        Operator("n"u8);
        Emit("cm"u8, [Clamp(a.A), Clamp(a.B), Clamp(a.C), Clamp(a.D), Clamp(a.E), Clamp(a.F)]);
        Name(name);
        Operator("Do"u8);
        Operator("Q"u8);
        return true;
    }

    // Pushes the corner out along the normals of both its edges; the limit keeps sharp corners
    // from reaching more than four times the overlap.
    private static PdfPoint Grow(PdfPoint before, PdfPoint corner, PdfPoint after, int orientation, double by)
    {
        // Zero overlap, or a collinear triangle with no winding, leaves the corner where it is.
        if (by == 0 || orientation == 0)
        {
            return corner;
        }

        PdfPoint a = OutwardNormal(before, corner, orientation);
        PdfPoint b = OutwardNormal(corner, after, orientation);
        PdfPoint inward = a + b;
        double agreement = a.X * b.X + a.Y * b.Y;
        // agreement is the cosine between the unit normals, and by/(1+cos) along their sum lands
        // where both edges, each moved out by by, meet. At a right angle cos is 0, so the corner
        // moves by by along each normal.
        double limit = Math.Min(4, 1 / Math.Max(1e-6, 1 + agreement));
        return corner + inward * (by * limit);
    }

    /// <summary>
    /// Unit normal rotated a quarter turn clockwise for orientation +1, which points away from a
    /// counter-clockwise triangle's interior. A zero-length edge gives a zero normal, which adds
    /// nothing in Grow.
    /// </summary>
    private static PdfPoint OutwardNormal(PdfPoint from, PdfPoint to, int orientation)
    {
        PdfPoint edge = to - from;
        double length = edge.Length;
        return length == 0 ? PdfPoint.Origin : new PdfPoint(edge.Y * orientation / length, -edge.X * orientation / length);
    }

    // ---------- text ----------

    private void BeginTextCapture()
    {
        // Output is redirected into the capture's buffer and every resource used is recorded until
        // EndTextCapture restores the outer buffer. Shows are recorded only when text is to be
        // drawn as paths.
        var capture = new TextCapture(_buffer, _state.Font, _state.FontSize)
        {
            Shows = _projection!.Options.TextAsPaths ? [] : null
        };
        _capture = capture;
        Resources.Recorder = capture.Used;
        _buffer = capture.Buffer;
    }

    private void EndTextCapture()
    {
        // BeginTextCapture is undone before anything is written, so everything below lands in the
        // outer stream.
        TextCapture capture = _capture!;
        _capture = null;
        Resources.Recorder = null;
        _buffer = capture.Outer;

        // Text that left no ink is dropped together with its captured bytes.
        if (capture.Extent is not { Width: > 0, Height: > 0 } ink)
        {
            return;
        }

        // The captured operators rely on the font set before the text began, which went to the
        // outer stream, so this prefix sets it again for whatever replays them.
        var content = new ArrayBufferWriter<byte>(64);
        if (capture.FontAtBegin is { } font)
        {
            ContentSyntax.WriteName(content, Resources.GetName(font).Bytes);
            ContentSyntax.WriteNumber(content, capture.SizeAtBegin);
            ContentSyntax.WriteOperator(content, "Tf"u8);
        }

        // Outlines can replace the text only when the shows were recorded, no raw operators were
        // mixed in, and the capture opens with BT and has its end after it.
        bool paintedOutlines = capture.Shows is not null &&
                               !capture.HasRaw &&
                               capture.Buffer.WrittenSpan.StartsWith("BT\n"u8) &&
                               capture.EndStart >= 3;

        // Clipping text can only take the outline route; on any other route it is rejected.
        if (!paintedOutlines && capture.Clips)
        {
            throw new InvalidOperationException(ClipTextInPerspective);
        }

        PdfFormXObject? meshed = null;
        if (!paintedOutlines)
        {
            // The group holds the captured text in its own stream, sized to the ink, and each used
            // resource keeps the name it has here because the captured bytes already use those
            // names.
            var group = new PdfFormXObject(ink);
            PdfResources inner = group.Canvas.Resources;
            foreach (PdfResource resource in capture.Used)
            {
                inner.Adopt(resource, Resources.GetName(resource));
            }

            if (capture.HasRaw)
            {
                // Raw operators may address resources they did not declare, so they keep the page's names.
                foreach ((PdfResource resource, PdfName name) in Resources.Entries)
                {
                    inner.Adopt(resource, name);
                }
            }

            if (capture.FontAtBegin is { } atBegin)
            {
                inner.Adopt(atBegin, Resources.GetName(atBegin));
            }

            // The font prefix goes first so the replayed text starts under the font it was written
            // with.
            group.Canvas.Raw(content.WrittenSpan).Raw(capture.Buffer.WrittenSpan);
            meshed = group;
        }

        Homography map = _projection!.Combined(_state.Ctm);
        string? sourceText = capture.UnicodeText;
        bool paintedCharacters = false;

        if (sourceText is not null || meshed is null)
        {
            // A projected glyph is no longer a glyph. Text extraction would otherwise return nothing
            // for projected pages, so the characters travel on a span the mesh is hidden inside.
            if (sourceText is not null)
            {
                BeginMarkedContent("Span", new PdfDictionary { [ActualTextName] = new PdfString(sourceText) });
            }

            // Tangent is the affine map matching the homography at the centre of the ink, the
            // single plane the invisible text is laid on.
            PdfMatrix surface = map.Tangent((ink.Left + ink.Right) / 2, (ink.Bottom + ink.Top) / 2);
            ReadOnlySpan<byte> wrote = capture.Buffer.WrittenSpan;
            if (Math.Abs(surface.Determinant) > 1e-12 && !capture.HasRaw && wrote.StartsWith("BT\n"u8))
            {
                // Laying text on the surface's own plane keeps every glyph at the pitch it was laid
                // at, so the source text keeps its spacing and can still be searched and selected.
                Operator("q"u8);
                Emit("cm"u8, [Clamp(surface.A), Clamp(surface.B), Clamp(surface.C),
                    Clamp(surface.D), Clamp(surface.E), Clamp(surface.F)]);
                _buffer.Write(content.WrittenSpan);
                // Render mode 3 paints nothing, so these glyphs only carry the characters for
                // searching and selecting while the mesh or outlines show the ink.
                _buffer.Write("BT\n3 Tr\n"u8);
                // Starting at 3 skips the captured BT, which is written just above together with 3
                // Tr.
                int start = 3;
                // The ranges in RenderingModes are left out so the captured text cannot switch
                // back to a visible mode; overlapping ranges are handled by moving start past the
                // furthest end seen.
                foreach ((int from, int through) in capture.RenderingModes)
                {
                    if (from >= start)
                    {
                        _buffer.Write(wrote[start..from]);
                    }

                    start = Math.Max(start, through);
                }

                _buffer.Write(wrote[start..]);
                // Keeps the last captured operator apart from the Q that follows.
                if (!IsWhiteSpace(wrote[^1]))
                {
                    _buffer.Write("\n"u8);
                }

                Operator("Q"u8);
                paintedCharacters = true;
            }
        }

        if (meshed is not null && sourceText is not null && paintedCharacters)
        {
            // The mesh carries only the ink, so it goes out as an artifact; when that already
            // closed the span, the span is not closed again below.
            if (EmitMeshAsArtifact(meshed, ink, map))
            {
                sourceText = null;
            }
        }
        else if (meshed is not null)
        {
            // Without invisible characters the mesh is ordinary content, inside the span when
            // there is one.
            EmitMesh(meshed, ink, map);
        }
        else
        {
            // With no meshed group, the glyphs are drawn from the capture by EmitGlyphPaths.
            EmitGlyphPaths(capture);
        }

        if (sourceText is not null)
        {
            EndMarkedContent();
        }

        // Font changes made inside the text reached only the captured bytes, so the outer stream
        // is given the final font and size for the operators that follow.
        if (_state.Font is { } after && (!ReferenceEquals(after, capture.FontAtBegin) || _state.FontSize != capture.SizeAtBegin))
        {
            Name(Resources.GetName(after));
            Emit("Tf"u8, [_state.FontSize]);
        }
    }

    /// <summary>
    /// Paints the mesh as an artifact. It returns true only after closing and reopening the open
    /// marks, which also leaves the innermost open mark closed for good.
    /// </summary>
    private bool EmitMeshAsArtifact(PdfFormXObject meshed, PdfRectangle extent, Homography map)
    {
        List<OpenMark> marks = _openMarks!;
        int inside = marks.FindIndex(m => m.Mcid >= 0);
        if (inside < 0)
        {
            // No marked element is open, so the mesh travels inside an artifact right here.
            BeginMarkedContent(ArtifactName);
            EmitMesh(meshed, extent, map);
            EndMarkedContent();
            return false;
        }

        // An open marked element that cannot be reopened keeps the mesh as ordinary content.
        for (int h = inside; h < marks.Count; h++)
        {
            if (marks[h].Mcid >= 0 && marks[h].Next is null)
            {
                EmitMesh(meshed, extent, map);
                return false;
            }
        }

        // The innermost open mark is left out of this list, so it is closed and never reopened;
        // the caller opened its span last and relies on this.
        List<OpenMark> opened = marks.GetRange(inside, marks.Count - 1 - inside);
        // Closes every mark from the first open element inward, so the artifact is not nested
        // inside structured content.
        for (int h = marks.Count; h > inside; h--)
        {
            EndMarkedContent();
        }

        BeginMarkedContent(ArtifactName);
        // The empty ActualText keeps extraction from reading anything off the mesh's ink.
        BeginMarkedContent("Span", new PdfDictionary { [ActualTextName] = new PdfString(string.Empty) });
        EmitMesh(meshed, extent, map);
        EndMarkedContent();
        EndMarkedContent();

        foreach (OpenMark open in opened)
        {
            if (open.Mcid >= 0)
            {
                // The element is reopened on a fresh mark that its structure points to.
                BeginMarkedContent(open.Tag, open.Next!(), open.Next);
            }
            else
            {
                // Marks without an MCID are reopened by writing their stored opening bytes and
                // putting them back on the depth count and open-marks list by hand.
                _buffer.Write(open.Opening);
                _markedDepth++;
                marks.Add(open);
            }
        }

        return true;
    }
}
