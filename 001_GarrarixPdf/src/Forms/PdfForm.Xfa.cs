/*
 * Resolves XFA SOM-style references from bindings and scripts into lists of data nodes. Resolve
 * picks a start node from a $record, $data or $ prefix, or treats an unprefixed reference as
 * relative and retries it from each enclosing level. References holding .resolveNode or
 * .nodes.item steps go to ResolveNodeCall instead, which evaluates the steps left to right and
 * recurses into Resolve with a call counter capped at 4. Walk handles dotted paths, indexes, '..'
 * descendant search and predicate filters parsed by XfaPredicate and cached in _predicates. The
 * shared Budget is lowered by child scans, descendant visits, predicate parsing and evaluation,
 * and most steps give up once it reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garrarix.Pdf.Forms;

public sealed partial class PdfForm
{
    private sealed partial class XfaBinder
    {
        /// <summary>
        /// Returns the nodes a reference names, or an empty list when nothing matches; it never
        /// returns null. calls counts nested SOM calls so ResolveNodeCall and ResolveNodeArgument
        /// can stop recursing.
        /// </summary>
        private List<XfaDataNode> Resolve(
            string reference,
            XfaDataNode context,
            int calls = 0)
        {
            // Overlong references yield no nodes before any scanning or budget use.
            if (reference.Length > MaxReferenceLength)
            {
                return [];
            }

            string text = reference.Trim();
            // A non-null result, even an empty one, is final; null means the text has no genuine
            // script step and is parsed as a plain path below.
            if (ResolveNodeCall(text, context, calls) is { } call)
            {
                return call;
            }

            XfaDataNode? start;
            bool descend = false;
            string path;
            // TryPrefix needs '.', '[' or the end after the prefix, so "$recordX" is not a record
            // reference; path keeps the leading '.' or '[' for Walk. Example: "$data.order.id"
            // gives start _data and path ".order.id".
            if (TryPrefix(text, "$record", out path) || TryPrefix(text, "xfa.record", out path))
            {
                start = _record;
            }
            else if (TryPrefix(text, "$data", out path) ||
                     TryPrefix(text, "xfa.datasets.data", out path) ||
                     TryPrefix(text, "!data", out path))
            {
                start = _data;
            }
            else if (TryPrefix(text, "$", out path))
            {
                // A lone "$" or "$.a" is resolved from the context itself, with no parent search.
                start = context;
            }
            else
            {
                // An unprefixed reference is relative: try the context, then each
                // enclosing container, taking the first level holding the name.
                start = context;
                descend = true;
                // Walk needs every step to begin with '.', so "a.b" becomes ".a.b".
                path = "." + text;
            }

            // For prefixed references descend is false and the loop runs once; a null _record or
            // _data start means no iteration and an empty result.
            for (XfaDataNode? level = start; level != null;
                 level = descend ? level.Parent : null)
            {
                // Example: reference "total" under a context with no "total" child fails there,
                // then is retried from the parent, the grandparent and so on up to the root.
                var found = Walk([level], path);
                if (found != null && found.Count > 0)
                {
                    return found;
                }
            }

            return [];
        }

        /// <summary>
        /// Evaluates a chain: a query root, then .resolveNode(s)(...), .nodes.item(n), .parent or
        /// plain path segments. Returns null only when no genuine step is present, so Resolve can
        /// fall back to path parsing; any failure inside the chain gives an empty list.
        /// </summary>
        private List<XfaDataNode>? ResolveNodeCall(string text, XfaDataNode context, int calls)
        {
            // Scripts bind dynamic datasets through SOM calls ('xfa.resolveNode(path)',
            // 'xfa.resolveNodes(path)') and through selected NodeList items ('.nodes.item(n)').
            if (IndexOutsideQuotes(text, ".resolveNode") < 0 &&
                IndexOutsideQuotes(text, ".nodes.item") < 0)
            {
                return null;
            }

            // stepEnd is the first genuine step outside quotes; ".resolveNodeX" with no '(' is not
            // a step, so text without a genuine step returns null here.
            int stepEnd = NextScriptStep(text, 0);
            if (stepEnd == text.Length)
            {
                return null;
            }

            string queryRoot = text[..stepEnd].Trim();
            // The limit of 4 bounds recursion through Resolve and ResolveNodeArgument, since every
            // nested Resolve receives calls + 1.
            if (calls >= 4 || queryRoot.Length == 0)
            {
                return [];
            }

            // "xfa" and "xfa.datasets" are kept as namespace roots that only a following
            // resolveNode may use; any other root is resolved as an ordinary reference.
            string? rootKind = queryRoot switch
            {
                "xfa" or "xfa.datasets" => queryRoot,
                _ => null
            };
            var nodes = rootKind == null ? Resolve(queryRoot, context, calls + 1) : [];
            int position = stepEnd;
            while (position < text.Length)
            {
                // Evaluation stops as soon as a step leaves no nodes, since later steps could only
                // select from an empty list.
                if ((rootKind == null && nodes.Count == 0) || calls >= 4)
                {
                    return [];
                }

                if (StartsWithStep(text, position, ".resolveNode") is { } resolve)
                {
                    // CallArgument returns the argument's literal string and sets end to the
                    // closing parenthesis; a non-literal argument gives null and the whole chain
                    // fails.
                    string? som = CallArgument(text, position + resolve.Length, out int end);
                    if (som == null)
                    {
                        return [];
                    }

                    nodes = ResolveNodeArgument(rootKind, nodes, som, context, calls);
                    // xfa.resolveNodes(path) returns a NodeList, while a singular call
                    // discards any additional matches.
                    if (!resolve.StartsWith(".resolveNodes", StringComparison.Ordinal) && nodes.Count > 1)
                    {
                        nodes = [nodes[0]];
                    }

                    // After the first call the chain holds real nodes that later steps may
                    // subscript or walk; calls also grows, so a long run of resolveNode calls
                    // counts toward the same limit of 4.
                    rootKind = null;
                    position = end + 1;
                    calls++;
                }
                else if (StartsWithStep(text, position, ".nodes.item") is { } item)
                {
                    // Only a resolved node list can be subscripted, not a bare query root.
                    if (rootKind != null ||
                        CallArgument(text, position + item.Length, out int end) is not { } rawIndex ||
                        !int.TryParse(rawIndex, NumberStyles.None, CultureInfo.InvariantCulture, out int selected))
                    {
                        return [];
                    }

                    // n counts only element children of each node, skipping attributes;
                    // NumberStyles.None accepts plain digits only, so signed indexes fail.
                    // Example: item(1) on children [attribute, a, b] selects b.
                    var selectedNodes = new List<XfaDataNode>();
                    foreach (var node in nodes)
                    {
                        // Each scanned child list is charged to the resolver budget.
                        Budget -= node.Children.Count;
                        int ordinal = 0;
                        foreach (var child in node.Children)
                        {
                            if (!child.IsAttribute)
                            {
                                if (ordinal++ == selected)
                                {
                                    selectedNodes.Add(child);
                                    break;
                                }
                            }
                        }
                    }

                    nodes = selectedNodes;
                    position = end + 1;
                }
                else if (StartsWithStep(text, position, ".parent") is { } parent)
                {
                    if (rootKind != null)
                    {
                        return [];
                    }

                    // Parents are deduplicated, so siblings selected together collapse to one
                    // shared parent; nodes with no parent drop out.
                    nodes = nodes.Select(n => n.Parent).OfType<XfaDataNode>().Distinct().ToList();
                    // ".parent" takes no parentheses, so only the step name is skipped.
                    position += parent.Length;
                }
                else
                {
                    // Any other segment, up to the next genuine step, is walked as a dotted path
                    // from the current nodes; after resolveNode("a"), ".b.c" walks to children b
                    // then c.
                    int end2 = NextScriptStep(text, position);
                    if (rootKind != null ||
                        Walk(nodes, text[position..end2].TrimEnd()) is not { } found)
                    {
                        return [];
                    }

                    nodes = found;
                    position = end2;
                }

                // Budget is shared with Walk, Named, Descendants and predicate evaluation, so the
                // chain ends once any step exhausts it.
                if (Budget <= 0)
                {
                    return [];
                }

                // Whitespace between steps is skipped so the next StartsWithStep sees the '.'
                // directly.
                while (position < text.Length && char.IsWhiteSpace(text[position]))
                {
                    position++;
                }
            }

            if (rootKind != null)
            {
                return []; // 'xfa' alone is a namespace, not a dataset record.
            }

            return nodes;
        }

        /// <summary>
        /// Under xfa.datasets only "data..." arguments are accepted and rewritten to "$data...";
        /// under xfa, or for an argument starting with '$', "xfa." or "!data", the argument goes
        /// back through Resolve; otherwise it is walked below each current node and the matches are
        /// concatenated.
        /// </summary>
        private List<XfaDataNode> ResolveNodeArgument(
            string? root,
            List<XfaDataNode> nodes,
            string som,
            XfaDataNode context,
            int calls)
        {
            if (root == "xfa.datasets")
            {
                // Example: xfa.datasets.resolveNode("data.order") becomes Resolve("$data.order"),
                // while "dataX" fails TryPrefix and gives no nodes.
                return TryPrefix(som, "data", out string data)
                    ? Resolve("$data" + data, context, calls + 1)
                    : [];
            }
            if (root != null || som.StartsWith('$') ||
                som.StartsWith("xfa.", StringComparison.Ordinal) ||
                som.StartsWith("!data", StringComparison.Ordinal))
            {
                return Resolve(som, context, calls + 1);
            }

            var selected = new List<XfaDataNode>();
            foreach (var node in nodes)
            {
                // Relative arguments do not climb parents as unprefixed Resolve references do;
                // they look only below each current node.
                if (Walk([node], "." + som) is { } relative)
                {
                    selected.AddRange(relative);
                }
            }
            return selected;
        }

        /// <summary>
        /// Returns the smallest index at or after from where a genuine step starts outside quotes,
        /// or text.Length if none. Each step name is searched separately, and the inner loop stops
        /// once an occurrence can no longer beat the best so far.
        /// </summary>
        private static int NextScriptStep(string text, int from)
        {
            int next = text.Length;
            foreach (string step in new[] { ".resolveNode", ".nodes.item", ".parent" })
            {
                for (int index = IndexOutsideQuotes(text, step, from);
                     index >= 0 && index < next;
                     index = IndexOutsideQuotes(text, step, index + 1))
                {
                    if (StartsWithStep(text, index, step) != null)
                    {
                        next = index;
                        break;
                    }
                }
            }
            return next;
        }

        /// <summary>
        /// Returns the exact text the step occupies at position at, or null. For .resolveNode(s)
        /// and .nodes.item that text runs up to, not including, the '(' with any 's' and
        /// whitespace, so callers pass at plus its length to CallArgument.
        /// </summary>
        private static string? StartsWithStep(string text, int at, string step)
        {
            if (string.CompareOrdinal(text, at, step, 0, step.Length) != 0)
            {
                return null;
            }

            int end = at + step.Length;
            if (step == ".parent")
            {
                // ".parent" must be followed by the end, '.', '[' or whitespace, so ".parentNode"
                // is not taken for it.
                bool structural = end == text.Length || text[end] is '.' or '[';
                return structural || char.IsWhiteSpace(text[end]) ? step : null;
            }
            if (step == ".resolveNode" && end < text.Length && text[end] == 's')
            {
                end++;
            }
            while (end < text.Length && char.IsWhiteSpace(text[end]))
            {
                end++;
            }

            return end < text.Length && text[end] == '('
                ? text[at..end]
                : null;
        }

        /// <summary>
        /// Extracts the argument of the call whose '(' is at open and folds it into one string, or
        /// returns null; close is set to the matching ')' or -1.
        /// </summary>
        private static string? CallArgument(string text, int open, out int close)
        {
            close = open < text.Length && text[open] == '(' ? Closing(text, open) : -1;
            if (close < 0)
            {
                return null;
            }

            string argument = text.Substring(open + 1, close - open - 1).Trim();
            char separator = '+';
            // A concat(...) argument joins its literal parts with ',' instead of '+'.
            const string concat = "concat";
            if (argument.StartsWith(concat, StringComparison.OrdinalIgnoreCase) &&
                argument.EndsWith(')'))
            {
                string call = argument[concat.Length..].TrimStart();
                if (call.Length >= 1 && call[0] == '(')
                {
                    argument = call[1..^1];
                    separator = ',';
                }
            }
            // Terms are split at separators outside quotes and each must be a Literal. Example:
            // "'row[' + 2 + ']'" gives "row[2]", and concat('a.', 'b') gives "a.b".
            var parts = new System.Text.StringBuilder();
            int start = 0;
            // The loop runs to argument.Length inclusive so the last term is flushed; an empty
            // argument yields an empty term and so null.
            for (int i = 0; i <= argument.Length; i++)
            {
                if (i < argument.Length && argument[i] is '"' or '\'')
                {
                    // An unterminated quote makes the whole argument unusable.
                    int stringEnd = argument.IndexOf(argument[i], i + 1);
                    if (stringEnd < 0)
                    {
                        return null;
                    }
                    i = stringEnd;
                    continue;
                }

                if (i != argument.Length && argument[i] != separator)
                {
                    continue;
                }

                var term = Literal(argument.AsSpan(start, i - start).Trim());
                if (term == null)
                {
                    return null; // A variable must be resolved by its assignment before reaching a SOM call.
                }
                parts.Append(term);
                start = i + 1;
            }

            return parts.ToString();
        }

        /// <summary>
        /// Accepts a single- or double-quoted string with no inner copy of its quote character,
        /// returning the inner text, or an unsigned digit run returned unchanged; identifiers and
        /// empty text give null.
        /// </summary>
        private static string? Literal(ReadOnlySpan<char> part)
        {
            if (part.Length >= 2 && part[0] is '"' or '\'' &&
                part[^1] == part[0] && part[1..^1].IndexOf(part[0]) < 0)
            {
                return part[1..^1].ToString();
            }
            // JavaScript's '+' concatenates number 1 as "1".
            return part.Length > 0 &&
                   int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _)
                ? part.ToString()
                : null;
        }

        /// <summary>
        /// Scans from index 0 even when from is larger, so quote pairing before from is still
        /// tracked; matches count only at or after from. An unterminated quote reached before a
        /// match makes the result -1.
        /// </summary>
        private static int IndexOutsideQuotes(string text, string value, int from = 0)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] is '"' or '\'')
                {
                    int stringEnd = text.IndexOf(text[i], i + 1);
                    if (stringEnd < 0)
                    {
                        return -1;
                    }
                    i = stringEnd;
                    continue;
                }

                if (i >= from && string.CompareOrdinal(text, i, value, 0, value.Length) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// On success rest is what follows the prefix, empty or starting with '.' or '['; on
        /// failure it is the unchanged text.
        /// </summary>
        private static bool TryPrefix(string text, string prefix, out string rest)
        {
            if (text.StartsWith(prefix, StringComparison.Ordinal) &&
                (text.Length == prefix.Length || text[prefix.Length] is '.' or '['))
            {
                rest = text[prefix.Length..];
                return true;
            }

            rest = text;
            return false;
        }

        /// <summary>
        /// Applies dotted steps to a node set and returns the final set, or null when the syntax is
        /// invalid, a step matches nothing or Budget runs out; empty steps return the input
        /// unchanged. A step is '.name', '..name' for descendants, an index suffix, or
        /// '.(predicate)' or '.[predicate]' filtering the current set.
        /// </summary>
        private List<XfaDataNode>? Walk(List<XfaDataNode> nodes, string steps)
        {
            int index = 0;
            while (index < steps.Length)
            {
                if (steps[index++] != '.')
                {
                    return null;
                }

                bool descendant = index < steps.Length && steps[index] == '.';
                if (descendant)
                {
                    index++;
                }
                else if (index < steps.Length && steps[index] is '(' or '[')
                {
                    // The text between matching brackets is parsed once and cached by Predicate.
                    int test = Closing(steps, index);
                    if (test < 0 || Predicate(steps[(index + 1)..test]) is not { } predicate)
                    {
                        return null;
                    }

                    var matched = new List<XfaDataNode>();
                    // remaining starts at Budget, drops once per candidate and by predicate
                    // evaluation, and is written back, so filtering stops early and charges the
                    // shared budget.
                    int remaining = Budget;
                    foreach (var candidate in nodes)
                    {
                        if (--remaining <= 0)
                        {
                            break;
                        }
                        if (predicate.Matches(candidate, ref remaining))
                        {
                            matched.Add(candidate);
                        }
                    }
                    Budget = remaining;
                    if (matched.Count == 0 || Budget <= 0)
                    {
                        return null;
                    }
                    nodes = matched;
                    index = test + 1;
                    continue;
                }

                int name = index;
                while (name < steps.Length && steps[name] is not ('.' or '['))
                {
                    name++;
                }

                string step = steps[index..name];
                // Without brackets only the first match under each node is kept. Example: ".item"
                // on a node with three item children gives the first, ".item[*]" all three,
                // ".item[5]" none so Walk returns null; '[+n]' and '[-n]' offset from _current.
                int? indexValue = 0;
                if (name < steps.Length && steps[name] == '[')
                {
                    int close = steps.IndexOf(']', name);
                    if (close < 0)
                    {
                        return null;
                    }

                    var raw = steps.AsSpan(name + 1, close - name - 1).Trim();
                    if (raw.SequenceEqual("*".AsSpan()))
                    {
                        indexValue = null;
                    }
                    else if (int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture,
                                          out int parsed))
                    {
                        indexValue = parsed;
                    }
                    else if (raw.Length > 1 && raw[0] is '+' or '-'
                        && int.TryParse(raw, NumberStyles.AllowLeadingSign,
                                       CultureInfo.InvariantCulture, out int relative))
                    {
                        indexValue = _current + relative;
                    }
                    else
                    {
                        return null;
                    }
                    name = close + 1;
                }
                else if (name + 1 < steps.Length && steps[name] == '.'
                         && steps[name + 1] is '(' or '[')
                {
                    // The some-nodes modifier is '.(' or '.[' with no name before it.
                    indexValue = null;
                }

                if (step.Length == 0)
                {
                    return null;
                }

                var found = new List<XfaDataNode>();
                foreach (var node in nodes)
                {
                    var matched = descendant ? Descendants(node, step) : Named(node, step);
                    if (indexValue is { } selected)
                    {
                        // The unsigned cast makes negative indexes, such as a relative offset
                        // below zero, count as out of range and be skipped rather than throw.
                        if ((uint)selected < (uint)matched.Count)
                        {
                            found.Add(matched[selected]);
                        }
                    }
                    else
                    {
                        found.AddRange(matched);
                    }
                }

                // A step that finds nothing under every node fails the whole walk, which lets
                // Resolve move on to the next parent level.
                if (found.Count == 0 || Budget <= 0)
                {
                    return null;
                }

                nodes = found;
                index = name;
            }

            return nodes;
        }

        /// <summary>
        /// Returns the parsed predicate, or null for unparsable text; null results are cached too.
        /// Only a cache miss charges the budget: the token count, or at most 256 for text that
        /// fails to parse.
        /// </summary>
        private XfaPredicate? Predicate(string text)
        {
            if (!_predicates.TryGetValue(text, out var predicate))
            {
                predicate = XfaPredicate.Parse(text);
                Budget -= predicate?.Cost ?? Math.Min(text.Length, 256);
                // The cache is capped so distinct predicate texts cannot grow it without bound.
                if (_predicates.Count < MaxPredicates)
                {
                    _predicates[text] = predicate;
                }
            }
            return predicate;
        }

        /// <summary>
        /// Returns the index of the bracket matching the '(' or '[' at open, counting nesting of
        /// that bracket kind only and skipping quoted runs, or -1 if unmatched or a quote is
        /// unterminated.
        /// </summary>
        private static int Closing(string text, int open)
        {
            char close = text[open] == '[' ? ']' : ')';
            int depth = 0;
            for (int i = open; i < text.Length; i++)
            {
                if (text[i] is '"' or '\'')
                {
                    int end = text.IndexOf(text[i], i + 1);
                    if (end < 0)
                    {
                        return -1;
                    }
                    i = end;
                }
                else if (text[i] == text[open])
                {
                    depth++;
                }
                else if (text[i] == close && --depth == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        // Child elements of the written name come before attributes of the same name.
        private List<XfaDataNode> Named(XfaDataNode node, string name)
        {
            // Every child is charged to Budget whether or not it matches.
            Budget -= node.Children.Count;
            var matched = new List<XfaDataNode>();
            matched.AddRange(node.Children.Where(c => c.Name == name && !c.IsAttribute));
            matched.AddRange(node.Children.Where(c => c.Name == name && c.IsAttribute));
            return matched;
        }

        /// <summary>
        /// Collects nodes below node, not node itself, with the given name in document order.
        /// Children are pushed in reverse so they pop first to last; each visit costs one Budget
        /// unit, and a drained budget returns a partial list that Walk then rejects.
        /// </summary>
        private List<XfaDataNode> Descendants(XfaDataNode node, string name)
        {
            var matched = new List<XfaDataNode>();
            // Iterative, not recursive, so deeply nested data cannot overflow the stack.
            var stack = new Stack<XfaDataNode>(node.Children.Count);
            for (int i = node.Children.Count - 1; i >= 0; i--)
            {
                stack.Push(node.Children[i]);
            }
            while (stack.Count > 0 && --Budget > 0)
            {
                var current = stack.Pop();
                if (current.Name == name)
                {
                    matched.Add(current);
                }
                for (int i = current.Children.Count - 1; i >= 0; i--)
                {
                    stack.Push(current.Children[i]);
                }
            }

            return matched;
        }
    }

    private sealed partial class XfaPredicate
    {
        // Depth at which group nesting is cut off.
        private const int MaxNesting = 32;
        /// <summary>
        /// MaxTokens and MaxLength bound the size of predicate text that Parse accepts.
        /// </summary>
        public const int MaxTokens = 256;
        public const int MaxLength = 4096;
        /// <summary>
        /// _at is the parser's cursor into _tokens; _root is set only after a successful Parse.
        /// </summary>
        private readonly List<string> _tokens;
        private int _at;
        private Expression _root = null!;

        private XfaPredicate(List<string> tokens) => _tokens = tokens;

        /// <summary>
        /// Cost is what Predicate charges the budget on a cache miss.
        /// </summary>
        public int Cost => _tokens.Count;

        /// <summary>
        /// Parses with 'or' looser than 'and', and 'and' looser than a comparison; returns null for
        /// empty, overlong or malformed text, or when tokens remain unconsumed. A chained
        /// comparison such as "a &lt; b &lt; c" leaves tokens over and fails.
        /// </summary>
        public static XfaPredicate? Parse(string text)
        {
            if (text.Length > MaxLength ||
                Tokenize(text) is not { Count: > 0 } tokens)
            {
                return null;
            }

            var result = new XfaPredicate(tokens);
            var root = result.Or(0);
            if (root == null || result._at != tokens.Count)
            {
                return null;
            }

            result._root = root;
            return result;
        }

        /// <summary>
        /// budget is passed by reference so evaluation cost lowers the caller's remaining count in
        /// Walk.
        /// </summary>
        public bool Matches(XfaDataNode node, ref int budget)
            => Truthy(Evaluate(_root, node, ref budget));

        /// <summary>
        /// Splits predicate text into quoted strings with their quotes kept, numbers, identifiers
        /// and operators; any other character or an unterminated quote gives null.
        /// </summary>
        private static List<string>? Tokenize(string text)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                // The count is checked before each token and again at the end, so more than
                // MaxTokens tokens are rejected.
                if (tokens.Count > MaxTokens)
                {
                    return null;
                }

                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                if (c is '"' or '\'')
                {
                    int end = text.IndexOf(c, i + 1);
                    if (end < 0)
                    {
                        return null;
                    }
                    tokens.Add(text[i..(end + 1)]);
                    i = end + 1;
                    continue;
                }

                if (char.IsAsciiDigit(c) || (c == '.' && i + 1 < text.Length && char.IsAsciiDigit(text[i + 1])))
                {
                    // Digits and dots are taken together, so ".5" and "1.5" are single number
                    // tokens.
                    int start = i;
                    while (i < text.Length && (char.IsAsciiDigit(text[i]) || text[i] == '.'))
                    {
                        i++;
                    }
                    tokens.Add(text[start..i]);
                    continue;
                }

                if (char.IsLetter(c) || c == '_')
                {
                    // Identifiers may contain dots, hyphens and underscores, so "a.b-c" is one
                    // token.
                    int start = i;
                    while (i < text.Length &&
                           (char.IsLetterOrDigit(text[i]) || text[i] is '-' or '.' or '_'))
                    {
                        i++;
                    }
                    // Generated JavaScript often spells the ordinary path selector as
                    // pageSet[*]. Only this exact square-bracket form is accepted.
                    if (string.CompareOrdinal(text, i, "[*]", 0, 3) == 0)
                    {
                        i += 3;
                    }
                    tokens.Add(Keyword(text[start..i]));
                    continue;
                }

                if (Operator(text, i) is { } symbol)
                {
                    tokens.Add(symbol);
                    i += symbol.Length;
                    continue;
                }

                return null;
            }

            return tokens.Count <= MaxTokens ? tokens : null;
        }

        /// <summary>
        /// Only two- or three-letter operator keywords are lowercased, so "AND" becomes "and" while
        /// other identifiers keep their case.
        /// </summary>
        private static string Keyword(string word) => word.Length is 2 or 3
            ? word.ToLowerInvariant() switch
            {
                ("and" or "not" or "or" or "eq" or "ne" or "lt" or "le" or "gt" or "ge") and var keyword
                    => keyword,
                _ => word
            }
            : word;

        private static string? Operator(string text, int at)
        {
            // Longer symbols are tried first so "===" is not read as "==" plus an unknown "=", and
            // "<=" is not read as "<".
            foreach (var symbol in new[] { "===", "!==", "==", "!=", "<>", "<=", ">=", "&&", "||", "<", ">", "&", "|", "(", ")", ",", "!" })
            {
                if (string.CompareOrdinal(text, at, symbol, 0, symbol.Length) == 0)
                {
                    return symbol;
                }
            }

            return null;
        }

        /// <summary>
        /// Peek is null past the last token, which ends every operator loop.
        /// </summary>
        private string? Peek => _at < _tokens.Count ? _tokens[_at] : null;

        // Binary levels are filled by calls to the next-tighter level.
        private Expression? Or(int nesting)
        {
            var left = And(nesting);
            if (left == null)
            {
                return null;
            }

            // A left-associative chain is collected into one n-ary node instead of nesting.
            List<Expression>? arms = null;
            // Example: "a or b | c" yields one "or" node whose arms are a, b and c.
            while (Peek is "or" or "||" or "|")
            {
                _at++;
                var right = And(nesting);
                if (right == null)
                {
                    return null;
                }
                (arms ??= [left]).Add(right);
            }
            return arms == null ? left : new Expression("or", null, null, null, arms);
        }

        private Expression? And(int nesting)
        {
            // Each And operand is a Comparison, which is why 'and' binds tighter than 'or'.
            var left = Comparison(nesting);
            if (left == null)
            {
                return null;
            }

            List<Expression>? arms = null;
            while (Peek is "and" or "&&" or "&")
            {
                _at++;
                var right = Comparison(nesting);
                if (right == null)
                {
                    return null;
                }
                (arms ??= [left]).Add(right);
            }
            return arms == null ? left : new Expression("and", null, null, null, arms);
        }

        private Expression? Comparison(int nesting)
        {
            var left = Unary(nesting);
            if (left == null)
            {
                return null;
            }

            // Normalize maps the peeked token to a comparison operation or null; at most one
            // comparison is parsed per operand.
            if (Normalize(Peek) is not { } operation)
            {
                return left;
            }

            _at++;
            var right = Unary(nesting);
            // A missing right operand fails the whole parse.
            return right == null ? null : new Expression(operation, left, right, null, null);
        }
    }
}
