/*
 * Packs mesh-shading vertices into binary stream data and writes the dictionary entries that
 * describe that data. The constructor takes every vertex point up front and fixes the x and y
 * ranges from them. AddEntries then records those ranges in Decode, and each point quantised later
 * is scaled against the same ranges. WritePoint and WriteColor each return the unwritten rest of
 * the span, so a caller threads one span through all of a vertex's writes.
 */
using System.Buffers.Binary;
using System.Linq;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>Layout and quantisation shared by the mesh shadings.</summary>
internal readonly struct MeshData
{
   private readonly double _xMin, _xMax, _yMin, _yMax;
   private readonly MeshColorEncoding _colors;
   private readonly bool _flag;

   public MeshData(PdfColorSpace space, ReadOnlySpan<PdfPoint> points, bool flag)
   {
      (_xMin, _xMax) = Extent(points, x: true);
      (_yMin, _yMax) = Extent(points, x: false);
      _colors = new MeshColorEncoding(space);
      _flag = flag;
   }

   public int ColorBytes => _colors.Bytes;
   /// <summary>
   /// Two big-endian 32-bit coordinates take 8 bytes, followed by the encoded colour.
   /// </summary>
   public int VertexBytes => 8 + _colors.Bytes;

   public static void CheckVertex(PdfMeshVertex vertex, PdfColorSpace space, string parameterName)
   {
      if (!ReferenceEquals(vertex.Color.ColorSpace, space) || vertex.Color.Pattern is not null)
      {
         throw new ArgumentException(
            "Every vertex colour must be a plain colour in the shading's colour space.", parameterName);
      }

      PdfValues.Finite(vertex.X, parameterName);
      PdfValues.Finite(vertex.Y, parameterName);
   }

   public void AddEntries(PdfDictionary dictionary)
   {
      // Decode holds the x and y ranges first, then a pair for each colour component, which
      // WriteDecode fills from index 4.
      Span<double> decode =
      [
         _xMin, _xMax, _yMin, _yMax,
         .. new double[2 * _colors.Count]
      ];
      _colors.WriteDecode(decode[4..]);

      dictionary.Add(GraphicsNames.BitsPerCoordinate, PdfInteger.Of(32));
      dictionary.Add(PdfName.BitsPerComponent, PdfInteger.Of(_colors.Bits));
      // A flag width is declared only when the constructor was told the records carry a flag.
      if (_flag)
      {
         dictionary.Add(GraphicsNames.BitsPerFlag, PdfInteger.Of(8));
      }
      dictionary.Add(GraphicsNames.Decode, PdfValues.Numbers(decode));
   }

   /// <summary>
   /// The destination must hold at least 8 bytes.
   /// </summary>
   public Span<byte> WritePoint(Span<byte> destination, PdfPoint point)
   {
      BinaryPrimitives.WriteUInt32BigEndian(destination, PdfFreeFormShading.Quantize32(point.X, _xMin, _xMax));
      BinaryPrimitives.WriteUInt32BigEndian(destination[4..], PdfFreeFormShading.Quantize32(point.Y, _yMin, _yMax));
      return destination[8..];
   }

   public Span<byte> WriteColor(Span<byte> destination, PdfColor color)
   {
      _colors.Write(color, destination);
      return destination[_colors.Bytes..];
   }

   // The range the vertices actually need, widened a touch and snapped to an exact decimal.
   // A geometry that does not span anything still gets a non-empty range.
   private static (double Minimum, double Maximum) Extent(ReadOnlySpan<PdfPoint> points, bool x)
   {
      double minimum = double.PositiveInfinity;
      double maximum = double.NegativeInfinity;
      foreach (PdfPoint point in points)
      {
         double value = x ? point.X : point.Y;
         minimum = Math.Min(minimum, value);
         maximum = Math.Max(maximum, value);
      }

      // Rounding outward to five decimals keeps every point inside the range; 1.234567 alone gives
      // 1.23456 to 1.23457.
      minimum = Math.Floor(minimum * 100000) / 100000;
      maximum = Math.Ceiling(maximum * 100000) / 100000;
      // If every x is 2, the range would be empty, so it becomes 2 to 3.
      return minimum == maximum ? (minimum, minimum + 1) : (minimum, maximum);
   }
}
