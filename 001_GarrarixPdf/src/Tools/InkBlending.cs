namespace Garrarix.Pdf.Tools;

/// <summary>
/// PDF-only names mapped to SVG/PDF separable blend functions. Color, Hue,
/// Saturation and Luminosity are non-separable and operate on RGB units.
/// </summary>
static class InkBlending
{
  /// <summary>
  /// Maps a PDF blend mode name; Compatible is treated as Normal.
  /// </summary>
  public static InkBlendMode? Parse(string name) => name switch
  {
    "Normal" or "Compatible" => InkBlendMode.Normal,
    "Multiply" => InkBlendMode.Multiply, "Screen" => InkBlendMode.Screen,
    "Overlay" => InkBlendMode.Overlay, "Darken" => InkBlendMode.Darken,
    "Lighten" => InkBlendMode.Lighten, "ColorDodge" => InkBlendMode.ColorDodge,
    "ColorBurn" => InkBlendMode.ColorBurn,
    "HardLight" => InkBlendMode.HardLight, "SoftLight" => InkBlendMode.SoftLight,
    "Difference" => InkBlendMode.Difference,
    "Exclusion" => InkBlendMode.Exclusion, "Hue" => InkBlendMode.Hue,
    "Saturation" => InkBlendMode.Saturation, "Color" => InkBlendMode.Color,
    "Luminosity" => InkBlendMode.Luminosity, _ => null
  };

  /// <summary>
  /// Apply a separable blend function to complemented (ink) values;
  /// Normal and non-separable modes return the source.
  /// </summary>
  public static double Separable(InkBlendMode mode, double backdrop, double source)
    => mode == InkBlendMode.Normal || mode >= InkBlendMode.Hue ? source :
      1 - Math.Clamp(Additive(mode, 1 - backdrop, 1 - source), 0, 1);

  /// <summary>
  /// Works in additive units after Separable complements both inputs. Multiply on ink backdrop .2
  /// and source .5 becomes .8*.5 = .4, which is returned as .6. The ColorDodge and ColorBurn guards
  /// avoid dividing by zero at cs 1 and cs 0. Any mode without a case returns the source.
  /// </summary>
  static double Additive(InkBlendMode mode, double cb, double cs) => mode switch
  {
    InkBlendMode.Multiply => cb * cs,
    InkBlendMode.Screen => Screen(cb, cs),
    InkBlendMode.Overlay => HardLight(cs, cb),
    InkBlendMode.Darken => Math.Min(cb, cs),
    InkBlendMode.Lighten => Math.Max(cb, cs),
    InkBlendMode.ColorDodge => cb <= 0 ? 0 : cs >= 1 ? 1 : Math.Min(1, cb / (1 - cs)),
    InkBlendMode.ColorBurn => cb >= 1 ? 1 : cs <= 0 ? 0 :
      1 - Math.Min(1, (1 - cb) / cs),
    InkBlendMode.HardLight => HardLight(cb, cs),
    InkBlendMode.SoftLight => cs <= .5 ?
      cb - (1 - 2 * cs) * cb * (1 - cb) :
      cb + (2 * cs - 1) * ((cb <= .25 ? ((16 * cb - 12) * cb + 4) * cb : Math.Sqrt(cb)) - cb),
    InkBlendMode.Difference => Math.Abs(cb - cs),
    InkBlendMode.Exclusion => cb + cs - 2 * cb * cs,
    _ => cs
  };

  /// <summary>
  /// Overlay reuses this with backdrop and source swapped.
  /// </summary>
  static double HardLight(double cb, double cs)
    => cs <= .5 ? cb * 2 * cs : Screen(cb, 2 * cs - 1);
  static double Screen(double cb, double cs) => cb + cs - cb * cs;

  /// <summary>
  /// Blends a non-separable mode (Hue, Saturation, Color, Luminosity) on the process inks: the backdrop
  /// <paramref name="c"/>, <paramref name="m"/>, <paramref name="y"/>, <paramref name="k"/> and the source
  /// in <paramref name="source"/>, which takes the result. Cyan, magenta and yellow blend as their RGB
  /// complements; black is the source's for Luminosity and the backdrop's otherwise.
  /// </summary>
  public static void NonSeparable(InkBlendMode mode, double c, double m, double y, double k, Span<double> source)
  {
    Span<double> cb = stackalloc double[3] { 1 - c, 1 - m, 1 - y };
    Span<double> cs = stackalloc double[3] { 1 - source[0], 1 - source[1], 1 - source[2] };
    Span<double> step = stackalloc double[3];
    Span<double> result = stackalloc double[3];
    switch (mode)
    {
      case InkBlendMode.Hue:
        SetSat(cs, Sat(cb), step);
        SetLum(step, Lum(cb), result);
        break;
      case InkBlendMode.Saturation:
        SetSat(cb, Sat(cs), step);
        SetLum(step, Lum(cb), result);
        break;
      case InkBlendMode.Color:
        SetLum(cs, Lum(cb), result);
        break;
      case InkBlendMode.Luminosity:
        SetLum(cb, Lum(cs), result);
        break;
      default:
        cs.CopyTo(result);
        break;
    }
    for (var i = 0; i < 3; i++)
      source[i] = 1 - result[i];
    if (mode != InkBlendMode.Luminosity)
      source[3] = k;
  }

  /// <summary>
  /// The weights sum to 1, so a gray of value v has luminosity v.
  /// </summary>
  static double Lum(ReadOnlySpan<double> c)
    => .3*c[0] + .59*c[1] + .11*c[2];
  static double Sat(ReadOnlySpan<double> c)
    => Math.Max(c[0], Math.Max(c[1], c[2])) - Math.Min(c[0], Math.Min(c[1], c[2]));

  /// <summary>
  /// Shifts every channel by the luminosity difference, then pulls channels toward the new
  /// luminosity when any fell below 0 or above 1.
  /// </summary>
  static void SetLum(ReadOnlySpan<double> c, double l, Span<double> result)
  {
    var d = l - Lum(c);
    Span<double> r = stackalloc double[3]{ c[0]+d, c[1]+d, c[2]+d };
    var color = r[..3];
    var current = Lum(color);
    var lowest = Math.Min(r[0], Math.Min(r[1], r[2]));
    var highest = Math.Max(r[0], Math.Max(r[1], r[2]));
    for (var i = 0; i < 3; i++)
    {
      var value = r[i];
      if (lowest < 0 && current - lowest != 0)
      {
        value = current + (value - current) * current / (current - lowest);
      }
      if (highest > 1 && highest - current != 0)
      {
        value = current + (value - current) * (1 - current) / (highest - current);
      }
      result[i] = Math.Clamp(value, 0, 1);
    }
  }

  /// <summary>
  /// Rescales channels relative to the minimum so their range becomes s. For example, (.2, .5, .6)
  /// with s .2 gives (0, .15, .2). A gray input, where max equals min, gives all zeros.
  /// </summary>
  static void SetSat(ReadOnlySpan<double> c, double s, Span<double> result)
  {
    var max = Math.Max(c[0], Math.Max(c[1], c[2]));
    var min = Math.Min(c[0], Math.Min(c[1], c[2]));
    Span<double> source = stackalloc double[3]{ c[0], c[1], c[2] };
    for (var i = 0; i < 3; i++)
    {
      result[i] = max > min ? (source[i]-min)*s/(max-min) : 0;
    }
  }
}

/// <summary>
/// Blend modes named by the PDF specification.
/// </summary>
enum InkBlendMode
{
  Normal,
  Multiply,
  Screen,
  Overlay,
  Darken,
  Lighten,
  ColorDodge,
  ColorBurn,
  HardLight,
  SoftLight,
  Difference,
  Exclusion,
  /// <summary>
  /// Separable treats this member and every later one as non-separable, so these four must stay
  /// last.
  /// </summary>
  Hue,
  Saturation,
  Color,
  Luminosity
}
