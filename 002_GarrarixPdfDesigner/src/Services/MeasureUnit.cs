/*
 * Length units offered: millimetre, centimetre, inch and point.
 */
namespace Garrarix.Pdf.Designer.Services {
    public enum MeasureUnit {
        Millimetre,
        Centimetre,
        Inch,
        Point,
    }
}
