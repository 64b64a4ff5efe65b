/*
 * Byte-backed tag naming the seven value types an operand can hold.
 */
namespace Garrarix.Pdf.Designer.Rendering {
    internal enum OperandKind : byte {
        Number,
        Name,
        String,
        Array,
        Dictionary,
        Boolean,
        Null,
    }
}
