/*
 * Keeps crash reports and their optional document snapshots in one list, in the order Write
 * receives them, and the two properties copy that list out on each read.
 */
namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// An in-memory crash log that keeps every report and document snapshot it is given.
/// </summary>
public sealed class InMemoryCrashLog : ICrashLog
{
    private readonly List<(CrashReport Report, CrashSnapshot? Document)> entries = [];

    public IReadOnlyList<CrashReport> Reports
    {
        get
        {
            List<CrashReport> list = [];
            list.AddRange(entries.Select(e => e.Report));
            return list.AsReadOnly();
        }
    }

    public IReadOnlyList<CrashSnapshot> Documents
    {
        get
        {
            List<CrashSnapshot> list = [];
            // OfType drops the null snapshots, so Documents can hold fewer items than Reports, and
            // its indexes need not line up with them.
            list.AddRange(entries.Select(e => e.Document).OfType<CrashSnapshot>());
            return list.AsReadOnly();
        }
    }

    public string? Write(CrashReport report, CrashSnapshot? document)
    {
        ArgumentNullException.ThrowIfNull(report);
        lock (entries)
        {
            entries.Add((report, document));
        }
        return "memory";
    }
}
