/*
 * Kinds of design-time marks: field, repeat, condition and form field.
 */
namespace Garrarix.Pdf.Designer.Rendering {
    public enum DesignMarkKind {
        Field,
        Repeat,
        Condition,
        FormField,
    }
}
