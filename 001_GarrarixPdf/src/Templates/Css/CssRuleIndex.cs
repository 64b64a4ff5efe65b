namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// Buckets selectors by their rightmost key part (id, then class, then type) so an element
/// only considers rules that could plausibly match it; universal-only rules are a fallback
/// bucket. The buckets are collected in rule order and the candidate list is sorted, so the
/// cascade still walks rules in document order.
/// </summary>
internal sealed class CssRuleIndex
{
    private readonly Dictionary<string, List<int>> _byId = new(StringComparer.Ordinal);

    private readonly Dictionary<string, List<int>> _byClass = new(StringComparer.Ordinal);

    private readonly Dictionary<string, List<int>> _byType = new(StringComparer.Ordinal);

    private readonly List<int> _universal = [];

    public CssRuleIndex(IReadOnlyList<CssStyleRule> rules)
    {
        for (var index = 0; index < rules.Count; index++)
        {
            // Only the parts of Compounds[0] choose the bucket. Each rule lands in exactly one
            // bucket, with id preferred over class over type as the narrowest key.
            var parts = rules[index].Selector.Compounds[0].Parts;

            var idSelector = parts.OfType<CssIdSelector>().FirstOrDefault();
            if (idSelector != null)
            {
                Add(_byId, idSelector.Name, index);
                continue;
            }

            var classSelector = parts.OfType<CssClassSelector>().FirstOrDefault();
            if (classSelector != null)
            {
                Add(_byClass, classSelector.Name, index);
                continue;
            }

            var typeSelector = parts.OfType<CssTypeSelector>().FirstOrDefault();
            if (typeSelector != null)
            {
                Add(_byType, typeSelector.Name, index);
                continue;
            }

            // Key compounds with only attribute or pseudo parts, or none at all, must be tried on
            // every element.
            _universal.Add(index);
        }
    }

    public List<int> Candidates(string name, string id, IReadOnlyList<string> classes)
    {
        // This copies the list, so appending other buckets never grows the index's own universal
        // list.
        var result = new List<int>(_universal);

        if (_byType.TryGetValue(name, out var byType))
        {
            result.AddRange(byType);
        }

        // A dictionary rejects a null key, so elements without an id skip this lookup.
        if (id != null && _byId.TryGetValue(id, out var byId))
        {
            result.AddRange(byId);
        }

        // A repeated class would add its bucket twice and apply those rules twice. A single class
        // cannot repeat, so no set is needed then.
        var seen = classes.Count > 1 ? new HashSet<string>(StringComparer.Ordinal) : null;

        foreach (var className in classes)
        {
            if (seen != null && !seen.Add(className))
            {
                continue;
            }

            if (_byClass.TryGetValue(className, out var byClass))
            {
                result.AddRange(byClass);
            }
        }

        // Buckets are appended by kind, so sort back to rule order: universal [5] then type [2]
        // gives [2, 5].
        result.Sort();

        return result;
    }

    private static void Add(Dictionary<string, List<int>> buckets, string key, int index)
    {
        if (!buckets.TryGetValue(key, out var bucket))
        {
            bucket = [];
            buckets[key] = bucket;
        }

        bucket.Add(index);
    }
}
