using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>One cell of a Coons or tensor-product patch mesh, with a colour at each of its four corners.</summary>
public sealed class PdfMeshPatch
{
   private readonly PdfPoint[] _points;
   private readonly PdfColor[] _colors;

   /// <summary>Creates a patch from its control points and corner colours.</summary>
   /// <param name="points">
   /// Twelve boundary control points for a Coons patch, or those twelve followed by four
   /// interior control points for a tensor-product patch.
   /// </param>
   public PdfMeshPatch(ReadOnlySpan<PdfPoint> points, PdfColor color00, PdfColor color03, PdfColor color33, PdfColor color30)
   {
      if (points.Length is not (12 or 16))
      {
         throw new ArgumentException(
            $"A patch has 12 (Coons) or 16 (tensor-product) control points, got {points.Length}.", nameof(points));
      }

      foreach (PdfPoint point in points)
      {
         PdfValues.Finite(point.X, nameof(points));
         PdfValues.Finite(point.Y, nameof(points));
      }

      PdfColorSpace space = color00.RequireSpace(nameof(color00));
      ReadOnlySpan<PdfColor> others = [color03, color33, color30];
      foreach (PdfColor color in others)
      {
         // Colour spaces are compared by reference, so an equal but separate colour space instance
         // is rejected. Pattern colours are rejected too.
         if (!ReferenceEquals(color.ColorSpace, space) || color.Pattern is not null)
         {
            throw new ArgumentException(
               "The four corner colours of a patch must be plain colours in one colour space.", nameof(color03));
         }
      }

      // The points are copied, so later changes to the caller's buffer do not reach the patch.
      _points = points.ToArray();
      _colors = [color00, color03, color33, color30];
   }

   /// <summary>The control points of the patch.</summary>
   public IReadOnlyList<PdfPoint> Points => _points;

   /// <summary>The corner colours, in the order c00, c03, c33, c30.</summary>
   public IReadOnlyList<PdfColor> Colors => _colors;

   /// <summary>Whether the patch carries the four interior points of a tensor-product patch.</summary>
   public bool IsTensor => _points.Length == 16;

   /// <summary>Creates a patch filling a rectangle, with a colour at each of its corners.</summary>
   public static PdfMeshPatch Rectangle(
      PdfRectangle bounds,
      PdfColor lowerLeft,
      PdfColor upperLeft,
      PdfColor upperRight,
      PdfColor lowerRight,
      bool tensor = false)
   {
      // i steps across the width and j up the height in thirds. For Left 0 and Width 90, P(1, 0).X
      // is 30.
      PdfPoint P(int i, int j) =>
         new(bounds.Left + bounds.Width * i / 3d, bounds.Bottom + bounds.Height * j / 3d);

      // The boundary runs up the left edge, across the top, down the right edge and back along the
      // bottom. Points 0, 3, 6 and 9 are the corners, matching the colour order c00, c03, c33,
      // c30.
      PdfPoint[] boundary =
      [
         P(0, 0), P(0, 1), P(0, 2), P(0, 3), P(1, 3), P(2, 3),
         P(3, 3), P(3, 2), P(3, 1), P(3, 0), P(2, 0), P(1, 0)
      ];
      // The interior points follow the same order as the corners: (1,1), (1,2), (2,2), (2,1).
      PdfPoint[] points = tensor ? [.. boundary, P(1, 1), P(1, 2), P(2, 2), P(2, 1)] : boundary;
      return new PdfMeshPatch(points, lowerLeft, upperLeft, upperRight, lowerRight);
   }
}

/// <summary>Shared encoding for the two patch shadings, which differ only in cell size.</summary>
public abstract class PdfPatchMeshShading : PdfShading
{
   private readonly PdfMeshPatch[] _patches;

   private protected PdfPatchMeshShading(PdfColorSpace colorSpace, IReadOnlyList<PdfMeshPatch> patches, bool tensor)
      : base(colorSpace)
   {
      ArgumentNullException.ThrowIfNull(patches);
      if (patches.Count == 0)
      {
         throw new ArgumentException("A patch mesh needs at least one patch.", nameof(patches));
      }

      foreach (PdfMeshPatch patch in patches)
      {
         ArgumentNullException.ThrowIfNull(patch, nameof(patches));
         // A mesh holds only one kind of patch, because every record has the same size.
         if (patch.IsTensor != tensor)
         {
            throw new ArgumentException(
               tensor
                  ? "A tensor-product mesh needs patches with 16 control points."
                  : "A Coons mesh needs patches with 12 control points.",
               nameof(patches));
         }
         // Checking only the first colour is enough, since the patch constructor already requires
         // all four corners to share one colour space instance.
         if (!ReferenceEquals(patch.Colors[0].ColorSpace, colorSpace))
         {
            throw new ArgumentException(
               "Every patch colour must be a plain colour in the shading's colour space.", nameof(patches));
         }
      }

      _patches = [.. patches];
   }

   /// <summary>The patches of the mesh.</summary>
   public IReadOnlyList<PdfMeshPatch> Patches => _patches;

   protected internal override PdfObject CreateObject(PdfResourceWriter writer)
   {
      PdfDictionary dictionary = CommonEntries(writer);
      // The tensor check in the constructor gives every patch the same point count, so the first
      // patch's count serves for all.
      int pointCount = _patches[0].Points.Count;
      var points = new PdfPoint[_patches.Length * pointCount];
      for (int patch = 0; patch < _patches.Length; patch++)
      {
         for (int i = 0; i < pointCount; i++)
         {
            points[patch * pointCount + i] = _patches[patch].Points[i];
         }
      }

      // The coordinate ranges are taken over every patch's points, so all of them quantise against
      // one shared range.
      var mesh = new MeshData(ColorSpace, points, flag: true);
      mesh.AddEntries(dictionary);

      // Each record is one flag byte, 8 bytes per control point (two 32-bit coordinates) and four
      // corner colours. A Coons patch with ColorBytes of 3 takes 1 + 12 * 8 + 4 * 3 = 109 bytes.
      int record = 1 + pointCount * 8 + 4 * mesh.ColorBytes;
      var bytes = new byte[_patches.Length * record];
      var destination = bytes.AsSpan();

      for (int patch = 0; patch < _patches.Length; patch++)
      {
         // Flag 0 starts a new patch that carries all of its own points and colours, so no patch
         // borrows an edge from the one before.
         destination[0] = 0;
         destination = destination.Slice(1);
         for (int i = 0; i < pointCount; i++)
         {
            destination = mesh.WritePoint(destination, points[patch * pointCount + i]);
         }
         foreach (PdfColor color in _patches[patch].Colors)
         {
            destination = mesh.WriteColor(destination, color);
         }
      }

      return writer.CreateStream(dictionary, bytes);
   }
}

/// <summary>A Coons-patch mesh shading (PDF shading type 6).</summary>
public sealed class PdfCoonsPatchShading : PdfPatchMeshShading
{
   /// <summary>Creates a Coons-patch shading; each patch carries twelve control points.</summary>
   public PdfCoonsPatchShading(PdfColorSpace colorSpace, IReadOnlyList<PdfMeshPatch> patches)
      : base(colorSpace, patches, false)
   {
   }

   public override int ShadingType => 6;
}

/// <summary>A tensor-product patch mesh shading (PDF shading type 7).</summary>
public sealed class PdfTensorPatchShading : PdfPatchMeshShading
{
   /// <summary>
   /// Creates a tensor-product shading; each patch carries twelve boundary and four interior
   /// control points.
   /// </summary>
   public PdfTensorPatchShading(PdfColorSpace colorSpace, IReadOnlyList<PdfMeshPatch> patches)
      : base(colorSpace, patches, true)
   {
   }

   public override int ShadingType => 7;
}
