namespace Garrarix.Pdf.Layout;

/// <summary>The margin on each side of a page, in points</summary>
public readonly record struct Margins(double Top, double Right, double Bottom, double Left)
{
	/// <summary>The same margin each side</summary>
	public static Margins Uniform(double all) => new(all, all, all, all);

	/// <remarks>A copy with the given sides replaced; x sets left and right, y top and bottom, and a named side wins over both</remarks>
	internal Margins With(double? top, double? right, double? bottom, double? left, double? x, double? y) => new(
		Check(top ?? y ?? Top, "top"),
		Check(right ?? x ?? Right, "right"),
		Check(bottom ?? y ?? Bottom, "bottom"),
		Check(left ?? x ?? Left, "left"));

	/// <summary>
	/// With passes every resolved side through here. A named side wins over x or y, which win over
	/// the current value; for example, top 5 and y 10 give top 5 and bottom 10.
	/// </summary>
	internal static double Check(double value, string name)
	{
		// The negated comparison rejects NaN as well as negatives, and -0 passes.
		if (!double.IsFinite(value) || !(value >= 0))
			throw new ArgumentOutOfRangeException(name, value,
				"A margin must be a finite number of points, zero or more.");
		return value;
	}
}
