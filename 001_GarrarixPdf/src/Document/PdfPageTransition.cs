/*
 * Converts a page transition between this record and a PDF transition dictionary. ToDictionary
 * first runs Validate, so a bad combination throws before anything is built. It then writes only
 * the entries that differ from their defaults and apply to the chosen style. FromDictionary reads
 * leniently: a missing or unrecognised value keeps the record's default instead of failing. Both
 * directions share StyleNames and the Vertical and Outward names, so what is written reads back
 * the same way.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A presentation effect shown when a viewer enters a page.
/// </summary>
public sealed record PdfPageTransition(PdfTransitionStyle Style)
{
	/// <summary>
	/// How long, in seconds, the effect takes.
	/// </summary>
	public double Seconds { get; init; } = 1;

	/// <summary>
	/// Horizontal or vertical motion for the transition styles that support it.
	/// </summary>
	public PdfTransitionDimension Dimension { get; init; }

	/// <summary>
	/// Inward or outward motion for the transition styles that support it.
	/// </summary>
	public PdfTransitionMotion Motion { get; init; }

	/// <summary>
	/// The movement direction. Currently, ISO 32000-2 defines 0, 90, 180, 270 and 315 degrees. Use null for fly.
	/// </summary>
	public int? Direction { get; init; } = 0;

	/// <summary>
	/// The starting scale of a page switching by the fly effect.
	/// </summary>
	public double Scale { get; init; } = 1;

	/// <summary>
	/// Keeps the current page opaque throughout a fly effect.
	/// </summary>
	public bool Opaque { get; init; }

	/// <summary>
	/// Indexed by the numeric value of PdfTransitionStyle, so the order must follow that enum.
	/// Index 0 (R) is also the fallback style when reading.
	/// </summary>
	private static readonly PdfName[] StyleNames =
	[
		PdfName.Of("R"), PdfName.Of("Split"), PdfName.Of("Blinds"), PdfName.Of("Box"),
		PdfName.Of("Wipe"), PdfName.Of("Dissolve"), PdfName.Of("Glitter"), PdfName.Of("Fly"),
		PdfName.Of("Push"), PdfName.Of("Cover"), PdfName.Of("Uncover"), PdfName.Of("Fade"),
	];

	private static readonly PdfName Vertical = PdfName.Of("V");
	private static readonly PdfName Outward = PdfName.Of("O");

	internal PdfDictionary ToDictionary()
	{
		Validate();

		// Casting Style straight to an index is sound only because Validate has already rejected
		// undefined enum values.
		PdfDictionary dictionary = new()
		{
			{ PdfName.Type, ViewerNames.Trans },
			{ DocumentNames.S, StyleNames[(int)Style] },
		};
		// A duration of 1 is left out because FromDictionary assumes it when D is absent.
		if (Seconds != 1)
		{
			dictionary[DocumentNames.D] = Number(Seconds);
		}
		if (Style is PdfTransitionStyle.Split or PdfTransitionStyle.Blinds
			&& Dimension == PdfTransitionDimension.Vertical)
		{
			dictionary[ViewerNames.Dm] = Vertical;
		}
		if (Style is PdfTransitionStyle.Split or PdfTransitionStyle.Box or PdfTransitionStyle.Fly
			&& Motion == PdfTransitionMotion.Outward)
		{
			dictionary[ViewerNames.M] = Outward;
		}
		// Direction 0 is omitted as the default. A null direction, which Validate allows for fly
		// only, is written as the None name.
		if (HasDirection(Style) && Direction != 0)
		{
			dictionary[ViewerNames.Di] = Direction is int direction
				? PdfInteger.Of(direction)
				: ViewerNames.None;
		}
		if (Style == PdfTransitionStyle.Fly)
		{
			if (Scale != 1)
			{
				dictionary[ViewerNames.SS] = Number(Scale);
			}
			if (Opaque)
			{
				dictionary[ViewerNames.B] = PdfBoolean.True;
			}
		}
		return dictionary;
	}

	internal static PdfPageTransition? FromDictionary(PdfDictionary? dictionary)
	{
		if (dictionary == null)
		{
			return null;
		}
		PdfName? style = dictionary.GetName(DocumentNames.S);
		// A missing S gives index 0, and an unknown name gives -1, which the next line also maps
		// to 0. Either way the transition reads as style R.
		int index = style == null ? 0 : Array.IndexOf(StyleNames, style);
		PdfPageTransition transition = new((PdfTransitionStyle)(index < 0 ? 0 : index));
		// Negative, infinite or NaN durations are ignored and keep the 1-second default, the same
		// range Validate enforces.
		if (Cos.TryNumber(dictionary.Get(DocumentNames.D), out double seconds)
			&& seconds >= 0 && double.IsFinite(seconds))
		{
			transition = transition with { Seconds = seconds };
		}
		if (Vertical.Equals(dictionary.GetName(ViewerNames.Dm)))
		{
			transition = transition with { Dimension = PdfTransitionDimension.Vertical };
		}
		if (Outward.Equals(dictionary.GetName(ViewerNames.M)))
		{
			transition = transition with { Motion = PdfTransitionMotion.Outward };
		}
		// Only the None name or one of the five listed integer angles changes Direction; any other
		// value leaves it at 0.
		switch (dictionary.Get(ViewerNames.Di))
		{
			case PdfName none when none.Equals(ViewerNames.None):
				transition = transition with { Direction = null };
				break;
			case PdfInteger { Value: 0 or 90 or 180 or 270 or 315 } direction:
				transition = transition with { Direction = (int)direction.Value };
				break;
		}
		if (Cos.TryNumber(dictionary.Get(ViewerNames.SS), out double scale)
			&& scale > 0 && double.IsFinite(scale))
		{
			transition = transition with { Scale = scale };
		}
		if (dictionary.Get(ViewerNames.B) is PdfBoolean { Value: true })
		{
			transition = transition with { Opaque = true };
		}
		return transition;
	}

	/// <summary>
	/// Whole numbers within int range become integers and anything else becomes a real rounded to
	/// six places. For example, 2.0 gives 2 and 0.1234567 gives 0.123457.
	/// </summary>
	internal static PdfObject Number(double value)
	{
		return value == Math.Round(value) && Math.Abs(value) < int.MaxValue
			? PdfInteger.Of((long)value)
			: new PdfReal(Math.Round(value, 6));
	}

	private static bool HasDirection(PdfTransitionStyle style) =>
		style is PdfTransitionStyle.Wipe or PdfTransitionStyle.Glitter or PdfTransitionStyle.Fly
			or PdfTransitionStyle.Push or PdfTransitionStyle.Cover or PdfTransitionStyle.Uncover;

	private void Validate()
	{
		if (!Enum.IsDefined(Style))
		{
			throw new ArgumentOutOfRangeException(nameof(Style), Style, "Unknown transition style.");
		}
		if (Seconds < 0 || !double.IsFinite(Seconds))
		{
			throw new ArgumentOutOfRangeException(nameof(Seconds), Seconds,
				"The duration must be zero or more seconds.");
		}
		if (Scale <= 0 || !double.IsFinite(Scale))
		{
			throw new ArgumentOutOfRangeException(nameof(Scale), Scale, "The scale must be positive.");
		}
		if (!Enum.IsDefined(Dimension) || !Enum.IsDefined(Motion))
		{
			throw new ArgumentOutOfRangeException(nameof(Dimension), "Unknown transition dimension or motion.");
		}
		// Cases are tried in order, so each guarded case that accepts a value precedes the
		// unguarded case that rejects it. For example, Push with 90 fails the Wipe guard and
		// reaches the 90-or-180 throw. Fade with 315 passes because Fade takes no direction, and
		// Di is never written for it.
		switch (Direction)
		{
			case null when Style == PdfTransitionStyle.Fly || !HasDirection(Style):
			case 0 or 270:
				break;
			case 315 when Style == PdfTransitionStyle.Glitter || !HasDirection(Style):
				break;
			case 90 or 180 when !HasDirection(Style) || Style == PdfTransitionStyle.Wipe:
				break;
			case null:
				throw new ArgumentException("Only a fly transition can have no direction.", nameof(Direction));
			case 315:
				throw new ArgumentException("Only a glitter transition can move at 315 degrees.", nameof(Direction));
			case 90 or 180:
				throw new ArgumentException("Only a wipe transition can move at 90 or 180 degrees.", nameof(Direction));
			default:
				throw new ArgumentOutOfRangeException(nameof(Direction), Direction,
					"The direction must be 0, 90, 180, 270 or 315 degrees.");
		}
	}
}
