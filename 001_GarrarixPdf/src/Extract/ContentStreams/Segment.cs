namespace Garrarix.Pdf.Extract.ContentStreams;

/// <summary>
/// Una línea recta cruda emitida por el intérprete (en espacio de
/// usuario PDF antes de invertir Y).
/// </summary>
internal readonly record struct Segment(double X1, double Y1, double X2, double Y2)
{
	/// <summary>Horizontal dentro de tolerancia (1 pt).</summary>
	public bool IsHorizontal => Math.Abs(Y2 - Y1) <= 1 && Math.Abs(X2 - X1) > 1;
	/// <summary>
	/// Both tests need a span over 1 pt on the other axis, so a segment within 1 pt on both axes is
	/// neither horizontal nor vertical.
	/// </summary>
	public bool IsVertical => Math.Abs(X2 - X1) <= 1 && Math.Abs(Y2 - Y1) > 1;
}
