/*
 * Section settings that can be changed: master, page size and orientation, four margins, and
 * layout flags.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum SectionSetting {
        Master,
        Size,
        Landscape,
        /// <summary>
        /// The four margins run clockwise from top, in the same order as MarginSide.
        /// </summary>
        MarginTop,
        MarginRight,
        MarginBottom,
        MarginLeft,
        Facing,
        DifferentFirstPage,
        DifferentOddEven,
        BreakTo,
        SuppressMasterContent,
    }
}
