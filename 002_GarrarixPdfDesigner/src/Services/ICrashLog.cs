/*
 * Writes a crash report along with a document snapshot and returns a string.
 */
namespace Garrarix.Pdf.Designer.Services {
    public interface ICrashLog {
        string Write(CrashReport report, CrashSnapshot document);
    }
}
