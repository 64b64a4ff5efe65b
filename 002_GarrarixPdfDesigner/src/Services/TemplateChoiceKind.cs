/*
 * Kind of template to start from: blank, starter or sample.
 */
namespace Garrarix.Pdf.Designer.Services {
    public enum TemplateChoiceKind {
        Blank,
        Starter,
        Sample,
    }
}
