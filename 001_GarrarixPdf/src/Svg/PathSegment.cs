/*
 * One path command: its verb, two control points and an end point.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

internal readonly record struct PathSegment(PdfPathVerb Op, double X1, double Y1, double X2, double Y2, double X, double Y);
