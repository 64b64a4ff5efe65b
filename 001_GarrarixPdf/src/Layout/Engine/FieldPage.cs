namespace Garrarix.Pdf.Layout.Engine;

/// <summary>A page as its fields see it.</summary>
/// <param name="Index">The index.</param>
/// <param name="Info">The page size.</param>
/// <param name="Label">The display label.</param>
/// <param name="LogicalNumber">The logical number.</param>
/// <param name="Style">The logical number style.</param>
/// <param name="Part">The part.</param>
/// <param name="SectionPage">The one based page within its section.</param>
internal readonly record struct FieldPage(int Index, PageInfo Info, string Label, int LogicalNumber, NumberStyle Style, int Part, int SectionPage);
