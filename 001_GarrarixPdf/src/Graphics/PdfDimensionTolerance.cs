namespace Garrarix.Pdf.Graphics;

/// <summary>
/// The tolerance of a dimension, ISO 129-1 and ISO 286-1: either a symmetrical
/// limit of two deviations, an unsymmetric one with an upper and a lower
/// deviation, or a shared fit designation whose limits are taken from tables.
/// </summary>
public sealed class PdfDimensionTolerance
{
   /// <summary>
   /// Only the factories construct, so Upper and Lower are always finite, with Lower not above
   /// Upper.
   /// </summary>
   private PdfDimensionTolerance(double upper, double lower, string? fit, bool symmetric)
   {
      Upper = upper;
      Lower = lower;
      Fit = fit;
      IsSymmetric = symmetric;
   }

   /// <summary>A symmetrical limit of two deviations, written as "ø16 ± 0.1" (ISO 129-1 5.2.4).</summary>
   public static PdfDimensionTolerance Symmetric(double value)
   {
      if (!(value > 0) || !double.IsFinite(value))
      {
         throw new ArgumentOutOfRangeException(nameof(value), value, "A symmetric tolerance must be positive.");
      }

      // A value of 0.1 gives Upper 0.1 and Lower -0.1.
      return new PdfDimensionTolerance(value, -value, null, true);
   }

   /// <summary>An unsymmetric limit of two deviations, written as "+0.12/-0.05" (ISO 129-1 5.2.4).</summary>
   public static PdfDimensionTolerance Deviations(double upper, double lower)
   {
      // Equal deviations are accepted, as are two of the same sign.
      if (!double.IsFinite(upper) || !double.IsFinite(lower) || lower > upper)
      {
         throw new ArgumentOutOfRangeException(nameof(lower), lower,
            "The deviations must be finite, and the lower one must not be greater than the upper one.");
      }

      return new PdfDimensionTolerance(upper, lower, null, false);
   }

   /// <summary>A shared fit designation, written as "ø25 H7" (ISO 129-1 5.2.5), left to the table of the drawing.</summary>
   public static PdfDimensionTolerance FitCode(string code)
   {
      // Null, empty and whitespace codes throw.
      ArgumentException.ThrowIfNullOrWhiteSpace(code);
      // The zero deviations carry no limits, and a non-null Fit marks this kind.
      return new PdfDimensionTolerance(0, 0, code, false);
   }

   /// <summary>The upper deviation.</summary>
   public double Upper { get; }
   /// <summary>The lower deviation.</summary>
   public double Lower { get; }
   /// <summary>The fit designation, when the limits are taken from a table (ISO 129-1 5.2.5); <see langword="null"/> otherwise.</summary>
   public string? Fit { get; }
   /// <summary>Whether the deviations are given as one symmetrical amount ("ø16 ± 0.1").</summary>
   public bool IsSymmetric { get; }
}
