namespace Garrarix.Pdf.Conformance;

using System.Globalization;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Objects;

/// <summary>
/// Removes <c>/AS</c> from an optional content configuration, which PDF/A forbids; the group
/// dictionaries' <c>/Usage</c> (<c>/Print</c> and <c>/View</c>) already said which states were meant.
/// </summary>
/// <remarks>
/// <b>This changes what the file shows.</b> After the removal of <c>/AS</c> a group is printed and shown
/// in its initial state, so a group whose usage asked for another state comes out the other way. What
/// every group changed is returned, because silence about what the file ends up showing is worse than the
/// word.
/// </remarks>
internal static class OptionalContentUsage
{
    private static readonly PdfName Event = PdfName.Of("Event");
    private static readonly PdfName Print = PdfName.Of("Print");
    private static readonly PdfName View = PdfName.Of("View");
    private static readonly PdfName PrintState = PdfName.Of("PrintState");
    private static readonly PdfName ViewState = PdfName.Of("ViewState");
    private static readonly PdfName Usage = PdfName.Of("Usage");
    private static readonly PdfName OCGs = PdfName.Of("OCGs");
    private static readonly PdfName On = PdfName.Of("ON");
    private static readonly PdfName Off = PdfName.Of("OFF");
    private static readonly PdfName BaseState = PdfName.Of("BaseState");

    /// <summary>One line for the conversion report, or <see langword="null"/> when <c>/AS</c> was not there.</summary>
    public static string? Remove(PdfDictionary config)
    {
        // /AS may be missing or may be something other than an array. Both cases take the short
        // path.
        var states = ValidationRun.SafeResolve(config.Get(Cos.AS)) as PdfArray;
        if (states == null)
        {
            // An /AS that is no array names no usage, so removing it changes no layer.
            return config.Remove(Cos.AS) ? "removed /AS from an optional content configuration; viewers now print what they show" : null;
        }

        var nowPrinted = new NameList();
        var nowVisible = new NameList();
        var unprinted = new NameList();
        var unseen = new NameList();
        var initial = new InitialState(config);

        foreach (var item in states.Select(ValidationRun.SafeResolve).OfType<PdfDictionary>())
        {
            // Each usage application names its event, /Print or /View, and the groups it concerns.
            var eventName = ValidationRun.SafeResolve(item.Get(Event)) as PdfName;
            // Any event other than /Print or /View yields the default tuple, whose null first item
            // skips the entry.
            var parts = Print.Equals(eventName) ? (Print, PrintState, nowPrinted, unprinted)
                : View.Equals(eventName) ? (View, ViewState, nowVisible, unseen)
                : default;
            if (parts.Item1 is not { } usage)
            {
                continue;
            }

            var (_, stateKey, printed, notPrinted) = parts;
            if (ValidationRun.SafeResolve(item.Get(OCGs)) is not PdfArray groups)
            {
                continue;
            }

            foreach (var entry in groups)
            {
                if (ValidationRun.SafeResolve(entry) is not PdfDictionary group
                    || ValidationRun.SafeResolve(group.Get(Usage)) is not PdfDictionary groupUsage)
                {
                    continue;
                }

                if (ValidationRun.SafeResolve(groupUsage.Get(usage)) is not PdfDictionary state
                    || ValidationRun.SafeResolve(state.Get(stateKey)) is not PdfName setting)
                {
                    continue;
                }

                // The unresolved entry is passed so a group named by reference matches the same
                // reference in /ON or /OFF.
                var onInitially = initial.IsOn(entry);
                // Only groups whose requested state differs from their initial state are reported.
                // For example, /PrintState /ON on a group listed in /OFF goes to nowPrinted,
                // because without /AS it stays off and no longer prints.
                var now = On.Equals(setting) && !onInitially ? printed
                    : Off.Equals(setting) && onInitially ? notPrinted : null;
                if (now == null)
                {
                    continue;
                }

                // A group can be listed more than once; its name counts once.
                var name = ValidationRun.SafeResolve(group.Get(Cos.Name)) as PdfString;
                // Groups without a /Name string all become "unnamed". Because NameList keeps names
                // distinct, those groups, or any two groups sharing a name, are reported once.
                now.Add(name != null ? name.ToText() : "unnamed");
            }
        }

        // Removed only after every usage entry has been read from it.
        config.Remove(Cos.AS);
        var effects = new List<string>();
        Explain(nowPrinted, "no longer prints", "no longer print");
        Explain(unprinted, "now also prints", "now also print");
        Explain(nowVisible, "is no longer shown on screen", "are no longer shown on screen");
        Explain(unseen, "is now also shown on screen", "are now also shown on screen");

        if (effects.Count != 0)
        {
            return "removed /AS from an optional content configuration; viewers now print what they show, so " + string.Join(", and ", effects);
        }

        return "removed /AS from an optional content configuration; viewers now print what they show";

        void Explain(NameList names, string one, string many)
        {
            if (names.Count <= 0)
            {
                return;
            }

            var list = string.Join(", ", names.Listed.Select(static n => $"'{n}'"));
            // For 13 names, the first 10 are quoted, then " and 3 more".
            if (names.Count > NameList.MaxListed)
            {
                list += string.Create(CultureInfo.InvariantCulture, $" and {names.Count - NameList.MaxListed} more");
            }

            effects.Add(names.Count == 1 ? $"the layer {list} {one}" : $"the layers {list} {many}");
        }
    }

    /// <summary>
    /// The initial state of the groups: a missing <c>/BaseState</c> counts as <c>ON</c>, and <c>/OFF</c>
    /// wins over <c>/ON</c>. A group is on when <c>/ON</c> names it or <c>/BaseState</c> is not
    /// <c>/OFF</c>, unless <c>/OFF</c> names it.
    /// </summary>
    private sealed class InitialState
    {
        public InitialState(PdfDictionary config)
        {
            _on = Read(config, On);
            _off = Read(config, Off);
            // A missing /BaseState, one that is not a name, or any name other than /OFF counts as
            // on.
            _baseOn = (ValidationRun.SafeResolve(config.Get(BaseState)) as PdfName) is not { } name || !Off.Equals(name);
        }

        public bool IsOn(PdfObject group)
        {
            // /OFF is checked first, so a group listed in both arrays is off.
            if (_off.Contains(group))
            {
                return false;
            }

            return _on.Contains(group) || _baseOn;
        }

        private static HashSet<PdfObject> Read(PdfDictionary config, PdfName key)
        {
            var set = new HashSet<PdfObject>(GroupComparer.Instance);
            if (ValidationRun.SafeResolve(config.Get(key)) is PdfArray array)
            {
                foreach (var item in array)
                {
                    set.Add(item);
                }
            }

            return set;
        }

        private readonly HashSet<PdfObject> _on;
        private readonly HashSet<PdfObject> _off;
        private readonly bool _baseOn;
    }

    /// <summary>
    /// Groups named by an indirect reference are compared by that reference, so the same group named twice
    /// is one group; any other object is compared by identity.
    /// </summary>
    private sealed class GroupComparer : IEqualityComparer<PdfObject>
    {
        public static readonly GroupComparer Instance = new();

        public bool Equals(PdfObject? x, PdfObject? y)
            => ReferenceEquals(x, y) || (x is PdfReference a && y is PdfReference b && a.Equals(b));

        /// <summary>
        /// The hash matches Equals: references hash by value, and every other object hashes by
        /// identity.
        /// </summary>
        public int GetHashCode(PdfObject obj) => obj is PdfReference r ? r.GetHashCode() : RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// The names a report has space for, with the whole count kept: a document can have more layers than a
    /// line should carry.
    /// </summary>
    private sealed class NameList
    {
        public const int MaxListed = 10;

        public int Count => _seen.Count;

        public IReadOnlyList<string> Listed => _listed;

        public void Add(string name)
        {
            // Every distinct name adds to Count, but only the first ten, in the order added, are
            // kept for listing.
            if (_seen.Add(name) && _listed.Count < MaxListed)
            {
                _listed.Add(name);
            }
        }

        private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
        private readonly List<string> _listed = new();
    }
}
