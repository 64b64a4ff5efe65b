/*
 * Labels a crash by where it arose: user interface, background, or fatal.
 */
namespace Garrarix.Pdf.Designer.Services {
    public enum CrashSource {
        UserInterface,
        Background,
        Fatal,
    }
}
