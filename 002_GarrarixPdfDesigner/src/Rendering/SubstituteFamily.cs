/*
 * Broad families a substitute font can come from: sans, serif, mono or symbol.
 */
namespace Garrarix.Pdf.Designer.Rendering {
    public enum SubstituteFamily {
        Sans,
        Serif,
        Mono,
        Symbol,
    }
}
