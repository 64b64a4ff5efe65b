/*
 * Pairs an optional function name with field names and an optional parsed expression.
 */
namespace Garrarix.Pdf.Forms;

internal sealed record FieldCalculation(string? Function,
    IReadOnlyList<string> Fields, FieldExpression? Expression = null);
