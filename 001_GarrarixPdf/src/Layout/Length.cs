namespace Garrarix.Pdf.Layout;

using System.Globalization;

/// <summary>A distance a box can be given: points, millimetres, centimetres, inches, a share of what's around it or of its own type size</summary>
public readonly record struct Length(double Value, LengthUnit Unit)
{
	/// <summary>A length of that many points</summary>
	public static implicit operator Length(double points) => new(points, LengthUnit.Points);

	/// <summary>That many points</summary>
	public static Length FromPoints(double points) => new(points, LengthUnit.Points);

	/// <summary>The length the text is: a number and an optional unit ("pt", "mm", "cm", "in", "%" or "em", none meaning points)</summary>
	public static Length Parse(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		return TryParse(text, out var length) ? length
			: throw new FormatException(
				$"'{text}' is not a length; write a number with an optional unit pt, mm, cm, in, % or em, such as 20mm or 1.5em.");
	}

	/// <summary>Reads a length the way Parse does, returning false instead of throwing</summary>
	public static bool TryParse(string? text, out Length length)
	{
		length = default;
		return text is not null && TryParse(text.Trim().AsSpan(), out length, out _)
		                        && double.IsFinite(length.Value);
	}

	/// <remarks>Splits off the unit and reads the number before it; millimetres, centimetres and inches become points</remarks>
	internal static bool TryParse(ReadOnlySpan<char> text, out Length length, out ReadOnlySpan<char> unit)
	{
		var number = text.Length;
		while (number > 0 && (char.IsAsciiLetter(text[number - 1]) || text[number - 1] == '%')) number--;
		unit = text[number..];
		length = default;
		// Only a sign and a decimal point are allowed, read in the invariant culture. "1,5mm",
		// thousands separators and exponents all fail.
		if (!double.TryParse(text[..number], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
				CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value)) return false;
		// mm, cm and in become points here, so only points, percent and em reach ToPoints.
		Length? parsed = unit.IsEmpty || unit.Equals("pt", StringComparison.OrdinalIgnoreCase)
			? new Length(value, LengthUnit.Points)
			: unit.Equals("mm", StringComparison.OrdinalIgnoreCase) ? new Length(Units.Mm(value), LengthUnit.Points)
			: unit.Equals("cm", StringComparison.OrdinalIgnoreCase) ? new Length(Units.Cm(value), LengthUnit.Points)
			: unit.Equals("in", StringComparison.OrdinalIgnoreCase) ? new Length(Units.In(value), LengthUnit.Points)
			: unit.Equals("%", StringComparison.Ordinal) ? new Length(value, LengthUnit.Percent)
			: unit.Equals("em", StringComparison.OrdinalIgnoreCase) ? new Length(value, LengthUnit.Em)
			: null;
		length = parsed.GetValueOrDefault();
		return parsed.HasValue;
	}

	/// <summary>What this distance is in points when the width of the box around it is <paramref name="reference"/> points and its own type size is <paramref name="fontSize"/></summary>
	public double ToPoints(double reference, double fontSize) => Unit switch
	{
		LengthUnit.Percent => Value / 100 * reference,
		LengthUnit.Em => Value * fontSize,
		_ => Value
	};

	public override string ToString() => Unit switch
	{
		LengthUnit.Percent => $"{Value.ToString(CultureInfo.InvariantCulture)}%",
		LengthUnit.Em => $"{Value.ToString(CultureInfo.InvariantCulture)}em",
		_ => $"{Value.ToString(CultureInfo.InvariantCulture)}pt"
	};

	/// <remarks>Throws when the length is not finite, has an unknown unit, or is negative where that is not allowed</remarks>
	internal Length Check(string name, bool nonNegative = false)
	{
		// IsDefined rejects units cast from stray integers, and the negated comparison also turns
		// NaN away.
		if (!double.IsFinite(Value) || !Enum.IsDefined(Unit) || (nonNegative && !(Value >= 0)))
			throw new ArgumentOutOfRangeException(name, Value, nonNegative
				? "The length must be a finite number, zero or more."
				: "The length must be a finite number.");
		return this;
	}
}
