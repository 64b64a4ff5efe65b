namespace Garrarix.Pdf.Graphics;

/*
 * ISO 129 (technical drawings): a dimension connects a geometric element with a
 * numeric value. A linear dimension is a dimension line D1 parallel to the
 * measured length, two extension lines V1 and V2 perpendicular to it (with a
 * gap from the object and an overshoot past the dimension line), at least one
 * terminator T1 and a text T2 placed correctly in, above or below the break in
 * the dimension line.
 *
 * The tolerance of a dimension (ISO 129-1, ISO 286-1) is either an upper and a
 * lower deviation or a shared fit designation.
 */

public sealed record PdfDimensionStyle : IEquatable<PdfDimensionStyle?>
{
   /// <summary>The drawing default: thin black lines and 10 pt text.</summary>
   public static PdfDimensionStyle Default { get; } = new();
   /// <summary>The colour of the dimension and the extension lines and of the terminators.</summary>
   public PdfColor Color
   {
      get;
      init
      {
         value.RequireSpace("Color");
         field = value;
      }
   } = DeviceGray.Black;
   /// <summary>The stroke width of the dimension and the extension lines, in points.</summary>
   public double LineWidth
   {
      get;
      init => field = Positive(value, nameof(LineWidth));
   } = 0.5;
   /// <summary>The font of the measurement and the tolerance text; a PDF 14 font is always available.</summary>
   public PdfFont Font
   {
      get;
      init => field = value ?? throw new ArgumentNullException(nameof(Font));
   } = PdfStandardFont.Helvetica;
   /// <summary>The text height, in points.</summary>
   public double FontSize
   {
      get;
      init => field = Positive(value, nameof(FontSize));
   } = 10;
   /// <summary>The terminator at the ends of the dimension line.</summary>
   public PdfDimensionTerminator Terminator
   {
      get;
      init;
   }
   /// <summary>The terminator size, in points.</summary>
   public double TerminatorSize
   {
      get;
      init => field = Positive(value, nameof(TerminatorSize));
   } = 8;
   /// <summary>The gap between the object and its extension line, in points (ISO 129: about 2 mm).</summary>
   public double ExtensionGap
   {
      get;
      init => field = NotNegative(value, nameof(ExtensionGap));
   } = 2;
   /// <summary>How far an extension line reaches past its dimension line, in points (ISO 129: at least 2 mm).</summary>
   public double ExtensionOvershoot
   {
      get;
      init => field = NotNegative(value, nameof(ExtensionOvershoot));
   } = 5;
   /// <summary>The gap between the dimension line and the measurement, in points (ISO 129: at least 1 mm).</summary>
   public double TextGap
   {
      get;
      init => field = NotNegative(value, nameof(TextGap));
   } = 2;
   /// <summary>A factor applied to the distance that is printed; for other units.</summary>
   public double ValueScale
   {
      get;
      init => field = Positive(value, nameof(ValueScale));
   } = 1;
   /// <summary>
   /// The number format for the measurement and the deviations ("0.##", "0.0",
   /// "0.00", ...), as understood by <see cref="double.ToString(string?, IFormatProvider?)"/>.
   /// </summary>
   public string Format
   {
      get;
      // Formats of only whitespace are accepted.
      init => field = string.IsNullOrEmpty(value)
         ? throw new ArgumentException("The number format must not be empty.", nameof(Format))
         : value;
   } = "0.##";
   /// <summary>The culture that the numbers are written in; the invariant culture by default.</summary>
   public IFormatProvider FormatProvider
   {
      get;
      init => field = value ?? throw new ArgumentNullException(nameof(FormatProvider));
   } = System.Globalization.CultureInfo.InvariantCulture;

   /// <summary>A copy with every length multiplied by <paramref name="factor"/>, so that the dimension scales with its drawing.</summary>
   public PdfDimensionStyle Scaled(double factor)
   {
      // Called only for its check, since the result is not needed.
      Positive(factor, nameof(factor));
      // The copy runs each init accessor again, so a product that overflows to infinity throws.
      // ValueScale is not scaled, so the printed numbers still match the measured distance. Factor
      // 2 turns the 0.5 line width into 1 and the 10 pt text into 20 pt.
      return this with
      {
         LineWidth = LineWidth * factor,
         FontSize = FontSize * factor,
         TerminatorSize = TerminatorSize * factor,
         ExtensionGap = ExtensionGap * factor,
         ExtensionOvershoot = ExtensionOvershoot * factor,
         TextGap = TextGap * factor
      };
   }

   internal string FormatLength(double length)
   {
      // Only lengths are multiplied by ValueScale, while deviations are printed as given. Length
      // 10 with scale 0.5 and "0.##" prints "5".
      return (length * ValueScale).ToString(Format, FormatProvider);
   }

   internal string FormatDeviation(double value)
   {
      // The sign is chosen from the unrounded value, so with "0.##" a deviation of 0.001 prints
      // "+0". Zero, negative zero included, is written from a plain 0d and carries no sign.
      // Negative values bring their own minus.
      return value > 0 ? "+" + value.ToString(Format, FormatProvider)
         : value == 0 ? 0d.ToString(Format, FormatProvider)
         : value.ToString(Format, FormatProvider);
   }

   static double Positive(double value, string name)
   {
      // The negated comparison also rejects NaN.
      if (!(value > 0) || !double.IsFinite(value))
      {
         throw new ArgumentOutOfRangeException(name, value, "The value must be a positive number.");
      }

      return value;
   }

   static double NotNegative(double value, string name)
   {
      if (!(value >= 0) || !double.IsFinite(value))
      {
         throw new ArgumentOutOfRangeException(name, value, "The value must not be negative.");
      }

      return value;
   }
}
