using System.Formats.Asn1;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The certification path policy tree of RFC 5280 section 6.1.3 and 6.1.4, including the policy
/// mappings, the policy constraints and the <c>inhibitAnyPolicy</c> extension.
/// </summary>
/// <remarks>
/// <para>
/// The tree at depth <c>i</c> holds one node for each policy that is <i>valid</i> for the
/// certification path from the trust anchor to certificate <c>i</c>; a path is valid for a
/// policy when the tree still holds a node under that policy at the end entity. A node carries
/// the <i>expected policy set</i> the certificates below it must name: initially the single
/// policy the node is valid for, and later the set of policies that were mapped onto that
/// policy. A node also records whether a <i>certificate</i> named its policy, distinguishing it
/// from the node an <c>anyPolicy</c> certificate lets a path create.
/// </para>
/// <para>
/// For each certificate below the trust anchor the tree is grown for the policies the
/// certificate names and pruned, the policy mappings are applied, and the policy constraints
/// and <c>inhibitAnyPolicy</c> are folded in. The result is then intersected with the policies
/// the caller requires of the path (RFC 5280 section 6.1.1); a call made without any is not
/// restricted to a particular policy.
/// </para>
/// </remarks>
[UnsupportedOSPlatform("browser")]
internal static class CertificatePolicyTree
{
    /// <summary>
    /// The policy every path may be valid for, and that no mapping may map to or from
    /// (RFC 5280 section 4.2.1.4 and 4.2.1.5).
    /// </summary>
    public const string AnyPolicy = "2.5.29.32.0";

    private const string CertificatePoliciesOid = "2.5.29.32";
    private const string PolicyMappingsOid = "2.5.29.33";
    private const string PolicyConstraintsOid = "2.5.29.36";
    private const string InhibitAnyPolicyOid = "2.5.29.54";

    /// <summary>
    /// The most nodes one validation is worked with. A path whose policy tree outgrows this is
    /// refused with a problem rather than worked through, since policy mappings could otherwise
    /// let the tree grow past any reasonable size.
    /// </summary>
    public const int MaxNodes = 1000;

    /// <summary>
    /// What processing the policy information of a certification path came to.
    /// </summary>
    /// <param name="Problem">
    /// The problem found, or <see langword="null"/> when the path is valid for policy. The text
    /// names the subject of the certificate at which the problem was found.
    /// </param>
    /// <param name="AuthorityPolicies">
    /// The policies the path is valid for: for each leaf of the tree, the policy of its highest
    /// ancestor below the root or an <c>anyPolicy</c> node. Empty when
    /// <paramref name="Problem"/> is set, or when nothing is left of the tree.
    /// </param>
    /// <param name="EndEntityPolicies">
    /// Of <paramref name="AuthorityPolicies"/>, those whose leaf a <i>certificate</i> named.
    /// Empty when <paramref name="Problem"/> is set.
    /// </param>
    public readonly record struct Outcome(
        string? Problem,
        IReadOnlyList<string> AuthorityPolicies,
        IReadOnlyList<string> EndEntityPolicies);

    /// <summary>
    /// One policy node of the tree. Reference equality is its identity; the <see cref="Tree"/>
    /// owns the structure and the traversal.
    /// </summary>
    private sealed class Node
    {
        public Node(string validPolicy, IEnumerable<string> expectedPolicies, Node? parent,
            int depth, bool named)
        {
            ValidPolicy = validPolicy;
            // The set is copied, so Map's Clear and UnionWith never touch the caller's sequence or
            // another node's set.
            ExpectedPolicies = new HashSet<string>(expectedPolicies, StringComparer.Ordinal);
            Parent = parent;
            Depth = depth;
            Named = named;
            Children = [];
        }

        /// <summary>The policy this node is valid for, <see cref="CertificatePolicyTree.AnyPolicy"/> on the anyPolicy node.</summary>
        public string ValidPolicy { get; }

        /// <summary>The policies the certificates below this node are expected (mapped) to name.</summary>
        public HashSet<string> ExpectedPolicies { get; }

        /// <summary>The node this one hangs from, or <see langword="null"/> on the root.</summary>
        public Node? Parent { get; }

        public int Depth { get; }

        /// <summary>
        /// Whether the certificate that put this node here named its policy, as opposed to the
        /// node an anyPolicy certificate grows.
        /// </summary>
        public bool Named { get; }

        public bool Removed { get; set; }

        public List<Node> Children { get; }
    }

    /// <summary>
    /// The policy tree itself, whose levels are the certification path depths and whose growth stops
    /// at the <see cref="MaxNodes"/> a single validation is worked with.
    /// </summary>
    private sealed class Tree
    {
        private int _count;
        private readonly List<List<Node>> _levels = new();

        public Tree()
        {
            // The root stands for the trust anchor: anyPolicy at depth 0, expecting anyPolicy.
            // Through Grow's anyPolicy step, an anyPolicy certificate gives it an anyPolicy child.
            var root = new Node(AnyPolicy, [AnyPolicy], null, 0, named: false);
            _levels.Add([root]);
            _count = 1;
        }

        /// <summary>Whether the tree reached <see cref="MaxNodes"/> while being grown or intersected.</summary>
        public bool Exceeded { get; private set; }

        /// <summary>
        /// Adds a node one deeper than <paramref name="parent"/>, unless the tree has already reached
        /// <see cref="MaxNodes"/>, in which case only <see cref="Exceeded"/> is set and the caller
        /// stops and reports the problem rather than working the path any further.
        /// </summary>
        public void Add(Node parent, string validPolicy, IEnumerable<string> expectedPolicies, bool named)
        {
            // At the limit the node is silently dropped, and only Exceeded records it, so every
            // caller checks Exceeded after adding.
            if (_count >= MaxNodes)
            {
                Exceeded = true;
                return;
            }

            var node = new Node(validPolicy, expectedPolicies, parent, parent.Depth + 1, named);
            parent.Children.Add(node);

            while (_levels.Count <= node.Depth) _levels.Add(new List<Node>());
            _levels[node.Depth].Add(node);
            _count++;
        }

        /// <summary>
        /// Detaches <paramref name="node"/> and everything that hangs from it. A removed node is only
        /// marked, so the walk of the tree's levels skips it lazily rather than shifting the
        /// levels on every detach.
        /// </summary>
        public void Remove(Node node)
        {
            // Detaching from the parent is what lets Prune later see that parent as childless.
            node.Parent?.Children.Remove(node);

            var stack = new Stack<Node>();
            stack.Push(node);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                // Descendants are only flagged and stay in their removed ancestor's Children;
                // every walk goes by the flag.
                current.Removed = true;
                _count--;
                foreach (var child in current.Children) stack.Push(child);
            }
        }

        /// <summary>The nodes still at <paramref name="depth"/>, the removed ones dropped for good.</summary>
        public List<Node> AtDepth(int depth)
        {
            if (depth >= _levels.Count) return [];

            var level = _levels[depth];
            // Removed nodes are compacted out for good. A copy is returned, so callers may add or
            // remove nodes while they iterate.
            level.RemoveAll(node => node.Removed);
            return [.. level];
        }
    }

    /// <summary>
    /// Applies RFC 5280 section 6.1.3 through 6.1.5 to a certification path whose first
    /// certificate is the end entity and whose last is the trust anchor.
    /// </summary>
    /// <param name="path">The certification path, end entity first and trust anchor last.</param>
    /// <param name="userInitialPolicies">
    /// The policies the validation is required to be valid for (RFC 5280 section 6.1.1), or
    /// <see langword="null"/>/empty to require no particular policy.
    /// </param>
    /// <param name="initialExplicitPolicy">The <c>initial-explicit-policy</c> input.</param>
    public static Outcome Process(
        IReadOnlyList<X509Certificate2> path,
        IReadOnlyList<string>? userInitialPolicies,
        bool initialExplicitPolicy = false)
    {
        var n = path.Count - 1;
        var tree = new Tree();

        // Counters start at n + 1, one more than the certificates processed, so they can only
        // reach zero through a constraint. An initial-explicit-policy input starts explicit_policy
        // at zero instead.
        var explicitPolicy = initialExplicitPolicy ? 0 : n + 1;
        var inhibitPolicyMapping = n + 1;
        var inhibitAnyPolicy = n + 1;

        for (var i = 1; i <= n; i++)
        {
            // The loop runs from the certificate just below the trust anchor down to the end
            // entity, so the trust anchor itself is never processed. With three certificates, n is
            // 2: i = 1 reads path[1] and i = 2 reads path[0].
            var certificate = path[n - i];
            var selfIssued = CertificatePathRules.IsSelfIssued(certificate);
            var policies = ReadPolicies(certificate);

            // RFC 5280 section 6.1.3 (d) and (e): the policies the certificate names grow the
            // tree; a certificate without the extension ends it.
            if (policies is null)
            {
                // Once null, the tree stays null for the rest of the path, since Grow only runs on
                // a tree that is not null.
                tree = null;
            }
            else if (tree is not null)
            {
                tree = Grow(tree, policies, i,
                    anyPolicyAllowed: inhibitAnyPolicy > 0 || (i < n && selfIssued));
                if (tree is { Exceeded: true }) return TooLarge(certificate);
            }

            if (explicitPolicy <= 0 && tree is null)
            {
                return Fail(certificate, "the valid policy tree is empty, but the path requires " +
                                         "an explicit policy");
            }

            // The end entity stops here. It gets no mapping or counter updates; its own
            // constraints are handled after the loop.
            if (i == n) break;

            // RFC 5280 section 6.1.4 (a): a mapping that maps to or from anyPolicy is rejected
            // before anything else is applied to the tree.
            var mappings = ReadMappings(certificate);
            if (mappings is not null)
            {
                // The whole mapping list is checked even when the tree is already null, so such a
                // mapping fails the path either way.
                if (mappings.Exists(m => m.ValidPolicy == AnyPolicy || m.ExpectedPolicy == AnyPolicy))
                {
                    return Fail(certificate, "a policy mapping maps to or from anyPolicy");
                }

                if (tree is not null)
                {
                    tree = Map(tree, mappings, i, inhibitPolicyMapping > 0);
                    if (tree is { Exceeded: true }) return TooLarge(certificate);
                }
            }

            // RFC 5280 section 6.1.4 (h) through (j).
            if (!selfIssued)
            {
                // Self-issued certificates do not count towards any of the three counters.
                explicitPolicy = Decrement(explicitPolicy);
                inhibitPolicyMapping = Decrement(inhibitPolicyMapping);
                inhibitAnyPolicy = Decrement(inhibitAnyPolicy);
            }

            var constraints = ReadConstraints(certificate);
            // A constraint only ever lowers a counter, so each counter keeps the smallest bound
            // seen so far.
            if (constraints.RequireExplicitPolicy is { } required && required < explicitPolicy)
                explicitPolicy = required;
            if (constraints.InhibitPolicyMapping is { } inhibited && inhibited < inhibitPolicyMapping)
                inhibitPolicyMapping = inhibited;

            if (ReadInhibitAnyPolicy(certificate) is { } skipCerts && skipCerts < inhibitAnyPolicy)
                inhibitAnyPolicy = skipCerts;
        }

        // RFC 5280 section 6.1.5 (a) and (b): the end entity decrements explicit_policy once more,
        // and its requireExplicitPolicy of zero sets it to zero.
        if (n > 0)
        {
            explicitPolicy = Decrement(explicitPolicy);

            var endEntityConstraints = ReadConstraints(path[0]);
            // At the end entity only a requireExplicitPolicy of zero has an effect.
            if (endEntityConstraints.RequireExplicitPolicy is 0)
                explicitPolicy = 0;
        }

        // RFC 5280 section 6.1.5 (g): the tree is intersected with the policies the caller
        // requires, unless those include anyPolicy.
        var user = userInitialPolicies is { Count: > 0 } ? userInitialPolicies : null;
        // A required set that includes anyPolicy restricts nothing, and neither does an empty or
        // null one.
        if (tree is not null && user is not null && !user.Contains(AnyPolicy))
        {
            tree = Intersect(tree, user, n);
            if (tree is { Exceeded: true }) return TooLarge(path[0]);
        }

        // This check runs after the intersection, so an intersection that empties the tree also
        // fails an explicit-policy path.
        if (explicitPolicy <= 0 && tree is null)
        {
            return new Outcome(
                "NotValidForPolicy: The valid policy tree of the path is empty, but the path " +
                "requires an explicit policy" +
                (user is null
                    ? "."
                    : $" of the required certificate policies ({string.Join(", ", user)})."),
                [],
                []);
        }

        // With no tree and no explicit policy required, the path is valid but names no policy.
        if (tree is null) return new Outcome(null, [], []);

        var leaves = tree.AtDepth(n);
        IReadOnlyList<string> authority =
            [.. leaves.Select(AuthorityPolicy).Distinct(StringComparer.Ordinal)];
        IReadOnlyList<string> endEntity =
        [
            .. leaves
                .Where(leaf => leaf.Named && n > 0)
                .Select(AuthorityPolicy).Distinct(StringComparer.Ordinal)
        ];

        return new Outcome(null, authority, endEntity);
    }

    /// <summary>
    /// The policy a leaf authorises: that of its highest ancestor that hangs directly from the root
    /// or from an <c>anyPolicy</c> node.
    /// </summary>
    private static string AuthorityPolicy(Node leaf)
    {
        var current = leaf;
        while (true)
        {
            var parent = current.Parent;
            // The walk stops below the root or an anyPolicy node. For root, then A, then mapped B,
            // then leaf C, the result is A; a leaf hanging directly from anyPolicy yields its own
            // policy.
            if (parent is null || parent.ValidPolicy == AnyPolicy) return current.ValidPolicy;
            current = parent;
        }
    }

    private static Outcome Fail(X509Certificate2 certificate, string reason) => new(
        $"NotValidForPolicy: At \"{certificate.Subject}\" {reason} (RFC 5280, 6.1).", [], []);

    private static Outcome TooLarge(X509Certificate2 certificate) => new(
        $"NotValidForPolicy: At \"{certificate.Subject}\" the valid policy tree grows past " +
        $"{MaxNodes} nodes; the policy mappings of the path are refused as a resource limit " +
        "(RFC 9618).", [], []);

    /// <summary>
    /// One of the decrements the policy constraints fold into, never below zero: a counter at zero
    /// stays at zero however many certificates remain (RFC 5280 section 6.1.4 (h)).
    /// </summary>
    private static int Decrement(int counter) => counter <= 0 ? 0 : counter - 1;

    /// <summary>
    /// Grows the tree one level for the policies a certificate names (RFC 5280 section 6.1.3
    /// (d)(1) and (d)(2)), then prunes the nodes left without children.
    /// </summary>
    private static Tree? Grow(Tree tree, List<string> policies, int depth, bool anyPolicyAllowed)
    {
        var level = tree.AtDepth(depth - 1);
        var anyPolicyNode = level.Find(node => node.ValidPolicy == AnyPolicy);

        foreach (var policy in policies)
        {
            // anyPolicy is skipped here and handled after the named policies. The anyPolicy step
            // then sees their children and adds no second node for a policy that was already
            // grown.
            if (policy == AnyPolicy) continue;

            var grown = false;
            foreach (var node in level)
            {
                // A policy can grow under several parents at once, one child under each parent
                // that expects it.
                if (node.ExpectedPolicies.Contains(policy))
                {
                    tree.Add(node, policy, [policy], named: true);
                    grown = true;
                }
            }

            // The anyPolicy node is only a fallback when no node at the previous level expected
            // the policy.
            if (!grown && anyPolicyNode is not null)
            {
                tree.Add(anyPolicyNode, policy, [policy], named: true);
            }

            if (tree.Exceeded) return tree;
        }

        if (anyPolicyAllowed && policies.Contains(AnyPolicy))
        {
            foreach (var node in level)
            {
                // RFC 5280 section 6.1.3 (d)(2): one child per expected policy the node does not
                // already hold one for, and no new node when every expected policy is already there.
                var existing = node.Children.Select(child => child.ValidPolicy)
                    .ToHashSet(StringComparer.Ordinal);

                foreach (var expected in node.ExpectedPolicies.ToList())
                {
                    // Add both tests and records the policy, so a policy already grown as a named
                    // child is skipped.
                    if (existing.Add(expected))
                        tree.Add(node, expected, [expected], named: false);
                }

                if (tree.Exceeded) return tree;
            }
        }

        return Prune(tree, depth);
    }

    /// <summary>
    /// Applies the <c>policyMappings</c> of a certificate to the level the tree has just grown
    /// (RFC 5280 section 6.1.4 (b)(1)), or removes the mapped-policy nodes when the mapping may no
    /// longer be applied (RFC 5280 section 6.1.4 (b)(2), when <paramref name="mappingAllowed"/> is
    /// <see langword="false"/>).
    /// </summary>
    /// <returns>
    /// <see langword="null"/> when pruning leaves nothing of the tree, otherwise the tree.
    /// </returns>
    private static Tree? Map(
        Tree tree, List<(string ValidPolicy, string ExpectedPolicy)> mappings, int depth,
        bool mappingAllowed)
    {
        var level = tree.AtDepth(depth);
        // The lookup is built before anything is added, so a node added below is never mapped
        // again in the same call.
        var byPolicy = level.ToLookup(node => node.ValidPolicy, StringComparer.Ordinal);
        var anyPolicyNode = level.Find(node => node.ValidPolicy == AnyPolicy);

        // Grouping by issuer domain policy gives each node every subject policy mapped from it at
        // once, with duplicates dropped.
        foreach (var group in mappings.GroupBy(
                     mapping => mapping.ValidPolicy, StringComparer.Ordinal))
        {
            var issuer = group.Key;
            var expected = group
                .Select(mapping => mapping.ExpectedPolicy)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            var nodes = byPolicy[issuer].ToList();

            if (mappingAllowed)
            {
                if (nodes.Count > 0)
                {
                    foreach (var node in nodes)
                    {
                        // The mapped set replaces the expected set rather than adding to it. After
                        // mappings (A, X) and (A, Y), a node for A expects only {X, Y} and no
                        // longer A.
                        node.ExpectedPolicies.Clear();
                        node.ExpectedPolicies.UnionWith(expected);
                    }
                }
                else if (anyPolicyNode?.Parent is { } parent)
                {
                    // RFC 5280 section 6.1.4 (b)(1): a mapping whose issuer domain policy holds no
                    // node of its own gets one beside the anyPolicy node, under the same parent.
                    tree.Add(parent, issuer, expected, named: false);
                    if (tree.Exceeded) return tree;
                }

                continue;
            }

            // RFC 5280 section 6.1.4 (b)(2): policy mapping inhibited, the mapped-policy nodes go.
            foreach (var node in nodes) tree.Remove(node);
        }

        // Only removal can leave childless nodes, so a tree that was only mapped needs no pruning.
        return mappingAllowed ? tree : Prune(tree, depth);
    }

    /// <summary>
    /// RFC 5280 section 6.1.5 (g): restrict the valid policy tree to the policies the
    /// application requires, replacing the <c>anyPolicy</c> node at <paramref name="depth"/>
    /// with a node per required policy that is not yet in the tree.
    /// </summary>
    private static Tree? Intersect(Tree tree, IReadOnlyList<string> user, int depth)
    {
        // Nodes holding a named policy whose parent is an anyPolicy node, collected first so
        // nothing is detached while the levels are walked.
        var anyPolicyLeaves = new List<Node>();
        for (var level = 1; level <= depth; level++)
        {
            // Level 1 counts as well, since the root's policy is anyPolicy.
            anyPolicyLeaves.AddRange(tree.AtDepth(level).Where(node =>
                node.Parent?.ValidPolicy == AnyPolicy && node.ValidPolicy != AnyPolicy));
        }

        var handled = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in anyPolicyLeaves)
        {
            if (user.Contains(node.ValidPolicy)) handled.Add(node.ValidPolicy);
            else tree.Remove(node);
        }

        var anyPolicyNode = tree.AtDepth(depth).Find(node => node.ValidPolicy == AnyPolicy);
        if (anyPolicyNode?.Parent is { } parent)
        {
            foreach (var policy in user)
            {
                // handled skips policies already kept from the tree, as well as repeated entries
                // in the required list.
                if (handled.Add(policy))
                    tree.Add(parent, policy, [policy], named: false);
            }

            // The new nodes share the anyPolicy node's parent, so they take its place at the leaf
            // depth.
            tree.Remove(anyPolicyNode);
            if (tree.Exceeded) return tree;
        }

        return Prune(tree, depth);
    }

    /// <summary>
    /// Removes every node above <paramref name="depth"/> that has no children left
    /// (RFC 5280 section 6.1.3 (d)(3)), ascending towards the root; a root left without
    /// children ends the tree.
    /// </summary>
    private static Tree? Prune(Tree tree, int depth)
    {
        // Pruning goes from the bottom up, so a node whose children were all removed one level
        // lower is itself seen as childless.
        for (var level = depth - 1; level >= 0; level--)
        {
            foreach (var node in tree.AtDepth(level).Where(node => node.Children.Count == 0).ToList())
            {
                // A childless root means nothing is left of the tree.
                if (node.Parent is null) return null;
                tree.Remove(node);
            }
        }

        return tree;
    }

    /// <summary>Reads the certificate policies extension (RFC 5280 section 4.2.1.4).</summary>
    private static List<string>? ReadPolicies(X509Certificate2 certificate)
    {
        var extension = certificate.Extensions[CertificatePoliciesOid];
        // A missing extension (null) ends the tree. A present but empty sequence gives an empty
        // list, which grows nothing, so pruning usually empties the tree anyway.
        if (extension is null) return null;

        var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
        var sequence = reader.ReadSequence();
        // Trailing bytes after the extension's sequence are rejected by throwing.
        reader.ThrowIfNotEmpty();

        List<string> policies = [];
        HashSet<string> seen = new(StringComparer.Ordinal);

        while (sequence.HasData)
        {
            var policySequence = sequence.ReadSequence();
            // The policyQualifiers of a PolicyInformation (RFC 5280 section 4.2.1.4) play no part
            // in the tree; only the policyIdentifier does.
            var oid = policySequence.ReadObjectIdentifier();
            // Repeated policy identifiers are dropped, keeping the order in which they first
            // appear.
            if (seen.Add(oid)) policies.Add(oid);
        }

        return policies;
    }

    /// <summary>Reads the policy mappings extension (RFC 5280 section 4.2.1.5).</summary>
    private static List<(string ValidPolicy, string ExpectedPolicy)>? ReadMappings(
        X509Certificate2 certificate)
    {
        var extension = certificate.Extensions[PolicyMappingsOid];
        if (extension is null) return null;

        var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
        var sequence = reader.ReadSequence();
        reader.ThrowIfNotEmpty();

        List<(string ValidPolicy, string ExpectedPolicy)> mappings = [];
        while (sequence.HasData)
        {
            var mapping = sequence.ReadSequence();
            var validPolicy = mapping.ReadObjectIdentifier();
            var expectedPolicy = mapping.ReadObjectIdentifier();
            // Each mapping holds exactly two identifiers; anything more throws.
            mapping.ThrowIfNotEmpty();
            mappings.Add((validPolicy, expectedPolicy));
        }

        return mappings;
    }

    /// <summary>Reads the policy constraints extension (RFC 5280 section 4.2.1.11).</summary>
    private static (int? RequireExplicitPolicy, int? InhibitPolicyMapping) ReadConstraints(
        X509Certificate2 certificate)
    {
        var extension = certificate.Extensions[PolicyConstraintsOid];
        if (extension is null) return (null, null);

        var root = new AsnReader(extension.RawData, AsnEncodingRules.DER);
        var sequence = root.ReadSequence();
        root.ThrowIfNotEmpty();

        int? requireExplicitPolicy = null;
        int? inhibitPolicyMapping = null;

        var requireTag = new Asn1Tag(TagClass.ContextSpecific, 0);
        var inhibitTag = new Asn1Tag(TagClass.ContextSpecific, 1);

        // requireExplicitPolicy [0] must come before inhibitPolicyMapping [1]. Either may be
        // missing, and any other content throws below.
        if (sequence.HasData && sequence.PeekTag().HasSameClassAndValue(requireTag))
            requireExplicitPolicy = SkipCerts(sequence, requireTag);
        if (sequence.HasData && sequence.PeekTag().HasSameClassAndValue(inhibitTag))
            inhibitPolicyMapping = SkipCerts(sequence, inhibitTag);

        sequence.ThrowIfNotEmpty();
        return (requireExplicitPolicy, inhibitPolicyMapping);
    }

    /// <summary>Reads the <c>inhibitAnyPolicy</c> extension (RFC 5280 section 4.2.1.14).</summary>
    private static int? ReadInhibitAnyPolicy(X509Certificate2 certificate)
    {
        var extension = certificate.Extensions[InhibitAnyPolicyOid];
        if (extension is null) return null;

        var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
        var skipCerts = SkipCerts(reader, Asn1Tag.Integer);
        reader.ThrowIfNotEmpty();
        return skipCerts;
    }

    /// <summary>Reads a non-negative SkipCerts (RFC 5280 section 4.2.1.11) clamped to a 32-bit count.</summary>
    private static int SkipCerts(AsnReader reader, Asn1Tag tag)
    {
        var value = reader.ReadInteger(tag);
        // The exception is not caught here and propagates out of Process.
        if (value.Sign < 0) throw new AsnContentException("A SkipCerts value is negative.");
        // Clamping does not change the outcome, because counters start at n + 1 and only take
        // smaller values. A value of 2^40 acts like int.MaxValue.
        return value > int.MaxValue ? int.MaxValue : (int)value;
    }
}
