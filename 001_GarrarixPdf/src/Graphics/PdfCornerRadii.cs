namespace Garrarix.Pdf.Graphics;

/// <summary>
/// The radii of the four corners of a rounded shape. Each corner may have a separate
/// vertical radius; without one the corner is circular.
/// </summary>
public readonly record struct PdfCornerRadii(double TopLeft, double TopRight, double BottomRight, double BottomLeft)
{
   /// <summary>
   /// Null means the vertical radius follows the horizontal one, so the default value has four
   /// circular zero corners.
   /// </summary>
   readonly double? _topLeftVertical;
   readonly double? _topRightVertical;
   readonly double? _bottomRightVertical;
   readonly double? _bottomLeftVertical;

   /// <summary>The same radius at every corner.</summary>
   public PdfCornerRadii(double radius) : this(radius, radius, radius, radius)
   {
   }

   /// <summary>No rounding at all.</summary>
   public static PdfCornerRadii None { get; } = new PdfCornerRadii(0);

   /// <summary>The vertical radius of the top left corner; the horizontal one unless set.</summary>
   public double TopLeftVertical
   {
      get => _topLeftVertical ?? TopLeft;
      init => _topLeftVertical = value;
   }

   /// <summary>The vertical radius of the top right corner; the horizontal one unless set.</summary>
   public double TopRightVertical
   {
      get => _topRightVertical ?? TopRight;
      init => _topRightVertical = value;
   }

   /// <summary>The vertical radius of the bottom right corner; the horizontal one unless set.</summary>
   public double BottomRightVertical
   {
      get => _bottomRightVertical ?? BottomRight;
      init => _bottomRightVertical = value;
   }

   /// <summary>The vertical radius of the bottom left corner; the horizontal one unless set.</summary>
   public double BottomLeftVertical
   {
      get => _bottomLeftVertical ?? BottomLeft;
      init => _bottomLeftVertical = value;
   }

   /// <summary>Whether any corner has a vertical radius that differs from its horizontal one.</summary>
   public bool IsElliptical =>
      !TopLeftVertical.Equals(TopLeft)
      || !TopRightVertical.Equals(TopRight)
      || !BottomRightVertical.Equals(BottomRight)
      || !BottomLeftVertical.Equals(BottomLeft);

   /// <summary>Whether no corner is rounded.</summary>
   public bool IsSquare =>
      Square(TopLeft, TopLeftVertical)
      && Square(TopRight, TopRightVertical)
      && Square(BottomRight, BottomRightVertical)
      && Square(BottomLeft, BottomLeftVertical);

   /// <summary>
   /// Lets a single number stand for the same radius at every corner.
   /// </summary>
   public static implicit operator PdfCornerRadii(double radius) => new PdfCornerRadii(radius);

   public static PdfCornerRadii FromDouble(double radius) => new PdfCornerRadii(radius);

   /// <summary>The same elliptical radii at every corner.</summary>
   public static PdfCornerRadii Elliptical(double horizontal, double vertical)
   {
      return new PdfCornerRadii(horizontal)
      {
         TopLeftVertical = vertical,
         TopRightVertical = vertical,
         BottomRightVertical = vertical,
         BottomLeftVertical = vertical
      };
   }

   /// <summary>Separate horizontal and vertical radii at every corner.</summary>
   public static PdfCornerRadii Elliptical(
      double topLeft, double topRight, double bottomRight, double bottomLeft,
      double topLeftVertical, double topRightVertical, double bottomRightVertical, double bottomLeftVertical)
   {
      return new PdfCornerRadii(topLeft, topRight, bottomRight, bottomLeft)
      {
         TopLeftVertical = topLeftVertical,
         TopRightVertical = topRightVertical,
         BottomRightVertical = bottomRightVertical,
         BottomLeftVertical = bottomLeftVertical
      };
   }

   /// <summary>
   /// Compares the effective vertical radii rather than the backing fields, so a vertical radius
   /// set equal to its horizontal one equals an unset one.
   /// </summary>
   public bool Equals(PdfCornerRadii other)
   {
      return TopLeft.Equals(other.TopLeft)
         && TopRight.Equals(other.TopRight)
         && BottomRight.Equals(other.BottomRight)
         && BottomLeft.Equals(other.BottomLeft)
         && TopLeftVertical.Equals(other.TopLeftVertical)
         && TopRightVertical.Equals(other.TopRightVertical)
         && BottomRightVertical.Equals(other.BottomRightVertical)
         && BottomLeftVertical.Equals(other.BottomLeftVertical);
   }

   /// <summary>
   /// Hashes the same effective values that Equals compares, so equal radii always hash alike.
   /// </summary>
   public override int GetHashCode()
   {
      return HashCode.Combine(
         HashCode.Combine(TopLeft, TopRight, BottomRight, BottomLeft),
         HashCode.Combine(TopLeftVertical, TopRightVertical, BottomRightVertical, BottomLeftVertical));
   }

   /// <summary>The radii shrunk evenly so that adjacent corners fit the given width and height.</summary>
   internal PdfCornerRadii FitTo(double width, double height)
   {
      ReadOnlySpan<double> radii =
      [
         TopLeft, TopRight, BottomRight, BottomLeft,
         TopLeftVertical, TopRightVertical, BottomRightVertical, BottomLeftVertical
      ];
      foreach (double radius in radii)
      {
         // The negated comparison also rejects NaN.
         if (!(radius >= 0) || !double.IsFinite(radius))
         {
            throw new ArgumentException($"Corner radii must be finite and not negative, found {radius}.");
         }
      }

      // One shared factor keeps the proportions of all radii. Top corners of 60 and 60 on a width
      // of 100 give 100 / 120, so every radius, vertical ones too, becomes five sixths of itself.
      double factor = 1;

      void Limit(double sum, double side)
      {
         // The sum check keeps a zero sum out of the division.
         if (sum > side && sum > 0)
         {
            factor = Math.Min(factor, side / sum);
         }
      }

      Limit(TopLeft + TopRight, width);
      Limit(BottomLeft + BottomRight, width);
      Limit(TopLeftVertical + BottomLeftVertical, height);
      Limit(TopRightVertical + BottomRightVertical, height);

      // Radii that already fit return this, so unset vertical radii stay unset.
      return factor != 1 ? Map(r => r * factor) : this;
   }

   /// <summary>
   /// The radii of a shape inset by <paramref name="inward"/>, limited to its size;
   /// an open top or bottom loses the rounding of its corners.
   /// </summary>
   internal PdfCornerRadii Inside(double inward, double width, double height, bool openTop = false, bool openBottom = false)
   {
      // Elliptical corners are limited per axis, while circular ones use half the shorter side for
      // both axes so they stay circular. For 40 by 10, a circular radius is capped at 5.
      bool elliptical = IsElliptical;
      double limitX;
      double limitY;
      if (elliptical)
      {
         limitX = Math.Max(0, width / 2);
         limitY = Math.Max(0, height / 2);
      }
      else
      {
         limitX = limitY = Math.Max(0, Math.Min(width, height) / 2);
      }

      // The inset shrinks each radius by the same amount and never below zero: radius 6 inset by 2
      // gives 4, and radius 1 gives 0.
      double X(double radius) => Math.Clamp(radius - inward, 0, limitX);
      double Y(double radius) => Math.Clamp(radius - inward, 0, limitY);

      double topLeft = X(TopLeft);
      double topRight = X(TopRight);
      double bottomRight = X(BottomRight);
      double bottomLeft = X(BottomLeft);
      double topLeftVertical = Y(TopLeftVertical);
      double topRightVertical = Y(TopRightVertical);
      double bottomRightVertical = Y(BottomRightVertical);
      double bottomLeftVertical = Y(BottomLeftVertical);

      if (openTop)
      {
         topLeft = 0;
         topRight = 0;
         topLeftVertical = 0;
         topRightVertical = 0;
      }

      if (openBottom)
      {
         bottomRight = 0;
         bottomLeft = 0;
         bottomRightVertical = 0;
         bottomLeftVertical = 0;
      }

      // Circular input yields equal horizontal and vertical results, so the vertical ones can be
      // dropped.
      return elliptical
         ? Elliptical(topLeft, topRight, bottomRight, bottomLeft,
            topLeftVertical, topRightVertical, bottomRightVertical, bottomLeftVertical)
         : new PdfCornerRadii(topLeft, topRight, bottomRight, bottomLeft);
   }

   /// <summary>
   /// Circular radii stay circular, with their vertical radii left unset.
   /// </summary>
   PdfCornerRadii Map(Func<double, double> map)
   {
      if (!IsElliptical)
      {
         return new PdfCornerRadii(map(TopLeft), map(TopRight), map(BottomRight), map(BottomLeft));
      }

      return Elliptical(
         map(TopLeft), map(TopRight), map(BottomRight), map(BottomLeft),
         map(TopLeftVertical), map(TopRightVertical), map(BottomRightVertical), map(BottomLeftVertical));
   }

   /// <summary>
   /// A corner with either radius zero or less is drawn square.
   /// </summary>
   static bool Square(double horizontal, double vertical)
   {
      return horizontal <= 0 || vertical <= 0;
   }
}
