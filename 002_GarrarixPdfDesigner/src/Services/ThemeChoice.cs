/*
 * Theme choice; System is first, so it is the default.
 */
namespace Garrarix.Pdf.Designer.Services {
    public enum ThemeChoice {
        System,
        Light,
        Dark,
    }
}
