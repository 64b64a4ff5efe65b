/*
 * Supports the PDF/A rule checks in three ways: it collects the action dictionaries reachable from
 * an object, tells whether marked content on a page is covered by ActualText through the structure
 * tree, and compares two COS values by content. WalkActions passes an ActionWalk by ref, so one
 * seen set and one action list are shared across the whole recursion. Checker holds a
 * ValidationRun and a conformance level, reports failures, and caches the structure parent tree on
 * first use. CosComparison keeps a pair cache and a step budget that both last across calls to
 * Equal on one instance.
 */
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

internal static partial class PdfARules
{
    /// <remarks>
    /// A visit records the dictionary in the same pass that discovers it, so a second edge into the
    /// same object cannot repeat work. The walk gives up at <see cref="MaxWalkDepth"/> and notes
    /// the owner on the run.
    /// </remarks>
    private static void WalkActions(
        PdfObject value, PdfObjectId? owner, PdfName? key, int depth,
        ref ActionWalk walk)
    {
        // Going past the depth limit reports the owner and stops only this branch; sibling entries
        // higher up are still walked.
        if (depth > MaxWalkDepth) { walk.run.NoteTooDeep(owner); return; }
        switch (value)
        {
            // A reference is resolved only under A, OpenAction or Next. Its target is recorded
            // with the reference's own id as owner, but the target's entries are not walked from
            // here.
            case PdfReference reference when key is not null && PermitsReference(key):
                if (ValidationRun.SafeResolve(reference) is PdfDictionary targeted && targeted.ContainsKey(Cos.S) && walk.seen.Add(targeted))
                    walk.actions.Add((targeted, reference.Id));
                break;
            case PdfDictionary dictionary:
                // An inline action is recorded against the owner passed in. Its entries are still
                // walked afterwards, so nested Next actions are found too.
                if (key is not null && PermitsReference(key) && dictionary.ContainsKey(Cos.S) && walk.seen.Add(dictionary))
                    walk.actions.Add((dictionary, owner));
                // An AA entry's values are action dictionaries themselves.
                bool additional = key?.Equals(Cos.AA) == true;
                foreach (var pair in dictionary)
                    WalkActions(pair.Value, owner, additional ? Cos.A : pair.Key, depth + 1, ref walk);
                break;
            case PdfArray list:
                // Array items inherit the key that held the array, so each element of a Next array
                // is treated as a possible action.
                foreach (var item in list) WalkActions(item, owner, key, depth + 1, ref walk);
                break;
        }
    }

    internal static bool PermitsReference(PdfName key)
        => key.Equals(Cos.A) || key.Equals(Cos.OpenAction) || key.Equals(Cos.Next);

    /// <summary>
    /// Carries the run, the set of dictionaries already recorded, and the collected action/owner
    /// pairs through the recursion.
    /// </summary>
    private struct ActionWalk
    {
        public ValidationRun run;
        public HashSet<PdfDictionary> seen;
        public List<(PdfDictionary, PdfObjectId?)> actions;
    }

    private sealed class Checker(ValidationRun run, PdfAConformance standard)
    {
        private Dictionary<int, PdfObject>? _parentTree;

        public ValidationRun Run { get; } = run;
        public PdfAConformance Standard { get; } = standard;

        /// <summary>
        /// Every failure from the checker is reported at Requirement severity under the standard's
        /// name.
        /// </summary>
        public void Fail(string rule, string clause, string message, int? page = null, PdfObjectId? id = null)
            => Run.Report(Standard.Name, clause, rule, message, page, id, ValidationSeverity.Requirement);

        /// <remarks>
        /// True when the structure element that owns the marked-content id on the page, or one of
        /// its ancestors, carries <c>ActualText</c>.
        /// </remarks>
        public bool StructureHasActualText(int page, int mcid)
        {
            // Pages are counted from 1. A negative mcid or a page outside the run returns false
            // rather than throwing.
            if (mcid < 0 || page < 1 || page > Run.Pages.Count) return false;
            if (Run.Pages[page - 1].Dictionary.Get(Cos.StructParents) is not PdfInteger entry) return false;
            // The parent tree is read at most once per Checker and reused for every later page and
            // mcid.
            _parentTree ??= ReadParentTree(Run);
            // StructParents is clamped into int range, as the map keys are, so an oversized value
            // is looked up instead of overflowing the cast.
            if (!_parentTree.TryGetValue((int)Math.Clamp(entry.Value, int.MinValue, int.MaxValue), out var list) ||
                ValidationRun.SafeResolve(list) is not PdfArray elements || mcid >= elements.Count) return false;
            var owner = ValidationRun.SafeResolve(elements[mcid]);
            var dictionary = owner as PdfDictionary;
            // The P chain is climbed at most MaxWalkDepth + 1 steps, so a cycle of parents ends
            // with false.
            for (int depth = 0; dictionary != null && depth <= MaxWalkDepth; depth++)
            {
                if (dictionary.ContainsKey(Cos.ActualText)) return true;
                dictionary = ValidationRun.SafeResolve(dictionary.Get(Cos.P)) as PdfDictionary;
            }
            return false;
        }

        /// <remarks>
        /// The tree may carry a <c>Limits</c> narrower than its leaves, so every leaf is read rather
        /// than a pre-computed bound.
        /// </remarks>
        private static Dictionary<int, PdfObject> ReadParentTree(ValidationRun run)
        {
            var map = new Dictionary<int, PdfObject>();
            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            var pending = new Stack<(PdfObject? Node, int Depth)>();
            // The stack starts at the ParentTree entry of StructTreeRoot. Anything that does not
            // resolve to a dictionary is skipped inside the loop.
            pending.Push((run.Catalog.GetDictionary(Cos.StructTreeRoot)?[Cos.ParentTree], 0));
            // A bound on the elements examined, shared by key decoding and traversal.
            int remaining = 1_000_000;
            // Each Nums pair and each pushed child costs one unit. Once the budget hits zero, the
            // loop stops and the keys read so far are returned.
            while (pending.Count > 0 && remaining > 0)
            {
                var (value, depth) = pending.Pop();
                if (depth > MaxWalkDepth || ValidationRun.SafeResolve(value) is not PdfDictionary node)
                    continue;
                // Reference identity lets a node reached twice, including through a cycle in Kids,
                // be read only once.
                if (!seen.Add(node)) continue;
                // Nums is read as key/value pairs. A trailing odd element is dropped, non-integer
                // keys are skipped, and a later duplicate key overwrites an earlier one. Values
                // are stored unresolved.
                if (node.GetArray(Cos.Nums) is { } numbers)
                    for (int i = 0; i + 1 < numbers.Count && remaining > 0; i += 2, remaining--)
                        if (ValidationRun.SafeResolve(numbers[i]) is PdfInteger key)
                            map[(int)Math.Clamp(key.Value, int.MinValue, int.MaxValue)] = numbers[i + 1];
                foreach (var child in node.GetArray(Cos.Kids) ?? new PdfArray())
                {
                    pending.Push((child, depth + 1));
                    remaining--;
                }
            }
            return map;
        }
    }

    /// <summary>
    /// Compares by content and follows references. The budget is spent one unit per Compare step
    /// over the whole life of the instance, not per Equal call.
    /// </summary>
    internal sealed class CosComparison(int budget = 1_000_000)
    {
        private readonly HashSet<(PdfObject Left, PdfObject Right)> compared =
            new(PairComparer.Instance);
        private int budget = budget;

        public bool Exhausted { get; private set; }

        /// <summary>
        /// Only a false result clears the pair cache. After a true result the recorded pairs are
        /// kept, so a later Equal on the same instance accepts them at once.
        /// </summary>
        public bool Equal(PdfObject a, PdfObject b)
        {
            bool result = Compare(a, b, 0);
            if (!result) compared.Clear();
            return result;
        }

        private bool Compare(PdfObject a, PdfObject b, int depth)
        {
            // Once the budget runs out, every comparison answers true. An exhausted result
            // therefore means only that no difference was found, and Exhausted tells callers so.
            if (!Exhausted && --budget < 0) Exhausted = true;
            if (Exhausted) return true;
            // Two references to the same object id are equal without resolving either one.
            if (a is PdfReference left && b is PdfReference right && left.Id == right.Id) return true;
            var x = ValidationRun.SafeResolve(a);
            var y = ValidationRun.SafeResolve(b);
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null || depth > MaxWalkDepth) return false;
            // A pair of compound values already compared, or being compared higher up, is taken as
            // equal; this also stops reference cycles.
            if (x is (PdfArray or PdfDictionary or PdfStream) && !compared.Add((x, y))) return true;
            switch (x)
            {
                case PdfInteger or PdfReal:
                    // Both sides go through Cos.Number, so an integer and a real are equal when it
                    // gives the same number for each. A non-number on the right gives false.
                    var value = Cos.Number(x);
                    return value is { } number && Cos.Number(y) is { } otherNumber && number == otherNumber;
                case PdfName name: return name.Equals(y as PdfName);
                case PdfString text: return text.Equals(y as PdfString);
                case PdfBoolean flag: return y is PdfBoolean otherFlag && otherFlag.Value == flag.Value;
                case PdfNull: return y is PdfNull;
                case PdfArray array:
                    if (y is not PdfArray otherArray || array.Count != otherArray.Count) return false;
                    for (int i = 0; i < array.Count; i++)
                        if (!Compare(array[i], otherArray[i], depth + 1)) return false;
                    return true;
                case PdfDictionary dictionary:
                    return y is PdfDictionary otherDictionary && DictionariesEqual(dictionary, otherDictionary, depth);
                case PdfStream stream:
                    // A stream's own entries are part of its identity: two objects with one body but
                    // a different Decode or Filter are not the same value.
                    return y is PdfStream otherStream && DictionariesEqual(stream.Dictionary, otherStream.Dictionary, depth)
                        && stream.RawData.Span.SequenceEqual(otherStream.RawData.Span);
                default: return false;
            }
        }

        // A dictionary's identity must not turn on the order its entries were read.
        private bool DictionariesEqual(PdfDictionary left, PdfDictionary right, int depth)
        {
            // Equal counts let a one-way key walk prove that the two key sets match.
            if (left.Count != right.Count) return false;
            foreach (var (key, value) in left)
                if (!right.ContainsKey(key) || !Compare(value, right[key], depth + 1)) return false;
            return true;
        }

        /// <summary>
        /// Pairs are keyed by object identity on both sides, so distinct objects with equal content
        /// form distinct pairs. RuntimeHelpers.GetHashCode ignores any overridden GetHashCode.
        /// </summary>
        private sealed class PairComparer : IEqualityComparer<(PdfObject Left, PdfObject Right)>
        {
            public static readonly PairComparer Instance = new();
            public bool Equals((PdfObject Left, PdfObject Right) x, (PdfObject Left, PdfObject Right) y)
                => ReferenceEquals(x.Left, y.Left) && ReferenceEquals(x.Right, y.Right);
            public int GetHashCode((PdfObject Left, PdfObject Right) obj)
                => HashCode.Combine(RuntimeHelpers.GetHashCode(obj.Left), RuntimeHelpers.GetHashCode(obj.Right));
        }
    }
}
