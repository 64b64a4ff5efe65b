/*
 * Reads a PDF's signature fields into a signing workflow. It reports which fields are signed,
 * which field may be signed next, which fields are locked and what document permissions apply.
 * Read walks the signature fields, skips document timestamps, and builds one step per remaining
 * field with its requested or applied lock. It also keeps the lowest certification permission
 * level it sees. OrderProblems turns each step's After names into edges between steps, finds
 * unknown prerequisites, wrong field types and cycles, and then has AddBlocked spread failure to
 * steps that depend on an unsignable one. Readiness and problems are merged back into the steps in
 * the form's field order.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Signatures;

/// <summary>The signing workflow of a document.</summary>
public sealed record PdfSigningStatus
{
    /// <summary>Every signature field, in the order the form lists them.</summary>
    public required IReadOnlyList<PdfSigningStep> Steps { get; init; }

    /// <summary>The fields that already carry a signature, in the order they were applied.</summary>
    public IReadOnlyList<PdfSigningStep> Signed => [.. Steps.Where(s => s.IsSigned).OrderBy(s => s.SignedRevisionLength)];

    /// <summary>The fields still to be signed.</summary>
    public IReadOnlyList<PdfSigningStep> Pending => [.. Steps.Where(s => !s.IsSigned)];

    /// <summary>The next field to be signed, ready to sign.</summary>
    public PdfSigningStep? Next => Steps.FirstOrDefault(s => s.IsReady);

    /// <summary>Whether every field's signature has been applied.</summary>
    public bool IsComplete => Steps.Count > 0 && Steps.All(s => s.IsSigned);

    /// <summary>What is wrong with the workflow as a whole.</summary>
    public IReadOnlyList<string> Problems
    {
        // Builds a new list on each read, prefixing each step's problems with its field name, so a
        // cycle on field "B" reads "B: Cycle: ...".
        get
        {
            List<string> list = [];
            list.AddRange(Steps.SelectMany(s => s.Problems.Select(p => $"{s.Field}: {p}")));
            return list;
        }
    }

    /// <summary>The fields a signature has locked against change.</summary>
    public required IReadOnlyList<string> LockedFields { get; init; }

    /// <summary>The most a signer may change now, when a certification signature is in place.</summary>
    public DocMdp? DocumentPermissions { get; init; }

    /// <summary>Reads the signing workflow of a document's bytes.</summary>
    public static PdfSigningStatus Read(ReadOnlyMemory<byte> pdf) => Read(pdf, null);

    /// <summary>Reads the signing workflow of a document's bytes.</summary>
    public static PdfSigningStatus Read(ReadOnlyMemory<byte> pdf, PdfOpenOptions? openOptions)
    {
        using PdfFile file = PdfFile.Open(pdf, openOptions);
        // The status is fully built inside the using scope, before the file is disposed.
        return Read(file);
    }

    /// <summary>
    /// Steps, problems and readiness are all worked out here in one pass over the fields, so the
    /// returned record only filters and sorts them.
    /// </summary>
    internal static PdfSigningStatus Read(PdfFile file)
    {
        List<CosField> fields = WorkflowCos.Fields(file);
        // A null level means the catalog records no certification signature, which leaves the
        // document's permissions open until a signed field's own lock narrows them.
        int? certificationLevel = SignatureCos.CertificationLevel(file);
        DocMdp? documentPermissions = certificationLevel is { } level ? (DocMdp)level : null;

        // Full names of signed fields; a step is ready only when every name in its After list
        // appears here.
        HashSet<string> signedNames = new(StringComparer.Ordinal);
        List<PdfFieldLock> applied = [];
        List<PdfSigningStep> steps = [];
        foreach (CosField field in fields.Where(f => f.IsSignature))
        {
            PdfDictionary? signature = field.Signature;

            // A timestamp is the signing server vouching that someone signed. It does not
            // sign the document, so it takes no place in the order.
            if (signature is not null && IsDocumentTimestamp(signature))
            {
                continue;
            }

            (PdfFieldLock? requested, DocMdp? requestedDocument) = WorkflowCos.RequestedLock(field.Dictionary);
            // An unsigned field reports the lock it asks for. Once signed, that lock is replaced
            // by the one recorded in the signature itself.
            PdfFieldLock? locked = requested;
            DocMdp? lockedDocument = requestedDocument;
            long signedRevisionLength = 0;
            if (signature is not null)
            {
                signedNames.Add(field.FullName);
                (PdfFieldLock? sealed_, DocMdp? sealedDocument) = WorkflowCos.AppliedLock(signature);
                locked = sealed_;
                lockedDocument = sealedDocument;
                if (locked is not null)
                {
                    applied.Add(locked);
                }
                // Keeps the lowest DocMdp level among the catalog's certification and every
                // applied field lock, so one signature can narrow permissions but never widen
                // them.
                if (lockedDocument is { } granted && (documentPermissions is null || granted < documentPermissions))
                {
                    documentPermissions = granted;
                }
                long[]? byteRange = SignatureCos.ReadByteRange(signature);
                // The end of the byte range's second segment is the length of the revision the
                // signature covers. For example, [0, 840, 960, 400] gives 960 + 400 = 1360. Later
                // signatures cover longer revisions, which is why Signed sorts on this value.
                signedRevisionLength = byteRange is null ? 0 : byteRange[2] + byteRange[3];
            }

            steps.Add(new PdfSigningStep
            {
                Field = field.FullName,
                IsSigned = signature is not null,
                IsCertification = signature is not null && IsCertification(file, field),
                SignerName = signature is null ? null : SignatureCos.Text(signature, SignatureNames.Name),
                SigningTime = signature is null ? null : PdfDates.Parse(signature.Get(SignatureNames.M)),
                Reason = signature is null ? null : SignatureCos.Text(signature, SignatureNames.Reason),
                After = WorkflowCos.After(field.Dictionary),
                Lock = locked,
                LockDocument = lockedDocument,
                SeedValue = SeedValueCos.Read(field.Dictionary),
                SignedRevisionLength = signedRevisionLength
            });
        }

        // One problem list per step, at the same index as steps, so the Select below can pair them
        // by position.
        List<List<string>> problems = OrderProblems(fields, steps);
        bool canSign = documentPermissions != DocMdp.NoChanges;
        // Certifying is possible only while no certification level exists and no signature field
        // is signed yet, document timestamps included, since those are checked here on the raw
        // field list.
        bool canCertify = certificationLevel is null && !fields.Any(f => f.IsSignature && f.Signature is not null);
        // A step is ready when it is unsigned, the document is not locked to NoChanges, all its
        // prerequisites are signed, and it either needs no certification or certification is still
        // possible.
        List<PdfSigningStep> ordered = [.. steps.Select((s, i) => s with { IsReady = !s.IsSigned && canSign && s.After.All(signedNames.Contains) && (canCertify || s.SeedValue?.Certification is null), Problems = problems[i] })];

        // Unsigned signature fields are left out even when a lock covers their name. Only other
        // fields and already signed signature fields count as locked.
        List<string> locks = [.. fields.Where(f => (!f.IsSignature || f.Signature is not null) && applied.Any(l => l.Covers(f.FullName))).Select(f => f.FullName)];

        return new PdfSigningStatus
        {
            Steps = ordered,
            LockedFields = locks,
            DocumentPermissions = documentPermissions
        };
    }

    /// <summary>What is wrong with each step's place in the order, in step order.</summary>
    private static List<List<string>> OrderProblems(List<CosField> fields, List<PdfSigningStep> steps)
    {
        Dictionary<string, bool> signatureFields = new(StringComparer.Ordinal);
        foreach (CosField field in fields)
        {
            // When the form has several fields with one name, the name counts as a signature field
            // if any of them is one.
            signatureFields[field.FullName] = signatureFields.TryGetValue(field.FullName, out bool signature) && signature || field.IsSignature;
        }

        Dictionary<string, int> index = new(StringComparer.Ordinal);
        for (int position = 0; position < steps.Count; position++)
        {
            // TryAdd keeps the first step for a repeated field name, so edges always point at that
            // step.
            index.TryAdd(steps[position].Field, position);
        }

        List<List<string>> result = new(steps.Count);
        var edges = new List<int>[steps.Count];
        for (int position = 0; position < steps.Count; position++)
        {
            List<string> problems = [];
            edges[position] = [];
            // An edge runs from a step to the step it must wait for. A name that is a signature
            // field but has no step, such as a timestamp field, adds neither an edge nor a
            // problem.
            foreach (string name in steps[position].After)
            {
                if (!signatureFields.TryGetValue(name, out bool isSignature))
                {
                    problems.Add($"UnknownField: The field is to be signed after \"{name}\", which the form does not have.");
                }
                else if (!isSignature)
                {
                    problems.Add($"NotSignatureField: The field is to be signed after \"{name}\", which is not a signature field.");
                }
                else if (index.TryGetValue(name, out int target))
                {
                    edges[position].Add(target);
                }
            }
            result.Add(problems);
        }

        List<List<int>> components = StronglyConnected(edges);
        int[] componentOf = new int[steps.Count];
        for (int c = 0; c < components.Count; c++)
        {
            List<int> members = components[c];
            foreach (int step in members)
            {
                componentOf[step] = c;
            }
            // A lone member is a cycle only if it lists itself in its own After list; other
            // single-node components are not reported.
            if (members.Count > 1 || edges[members[0]].Contains(members[0]))
            {
                // Names are sorted so the message is the same whatever order the traversal found
                // the members in.
                string cycle = string.Join(", ", members.Select(m => $"\"{steps[m].Field}\"").Order(StringComparer.Ordinal));
                foreach (int member in members)
                {
                    result[member].Add($"Cycle: The signing order of {cycle} forms a cycle, so none of them can be signed.");
                }
            }
        }

        AddBlocked(steps, edges, componentOf, result);
        return result;
    }

    /// <summary>
    /// Problems found so far seed the blocked set, and reverse edges carry it to every step that
    /// waits on a blocked one, directly or through others. Given A after B and B after an unknown
    /// "X", B has UnknownField and A gains Blocked naming B.
    /// </summary>
    private static void AddBlocked(List<PdfSigningStep> steps, List<int>[] edges, int[] componentOf, List<List<string>> result)
    {
        int count = steps.Count;
        bool[] blocked = new bool[count];
        var reverse = new List<int>[count];
        for (int i = 0; i < count; i++)
        {
            reverse[i] = [];
        }
        Queue<int> queue = new();
        for (int step = 0; step < count; step++)
        {
            foreach (int target in edges[step])
            {
                reverse[target].Add(step);
            }
            // Checked before any Blocked messages are added, so only UnknownField,
            // NotSignatureField and Cycle problems seed the search.
            if (result[step].Count > 0)
            {
                blocked[step] = true;
                queue.Enqueue(step);
            }
        }
        while (queue.Count > 0)
        {
            int step = queue.Dequeue();
            foreach (int before in reverse[step])
            {
                if (!blocked[before])
                {
                    blocked[before] = true;
                    queue.Enqueue(before);
                }
            }
        }
        // Dedups repeated After entries so each blocked prerequisite is named once per step.
        HashSet<int> named = [];
        for (int step = 0; step < count; step++)
        {
            named.Clear();
            foreach (int prerequisite in edges[step])
            {
                // Prerequisites in the step's own component are skipped, because cycle members
                // already carry the Cycle message.
                if (blocked[prerequisite] && componentOf[prerequisite] != componentOf[step] && named.Add(prerequisite))
                {
                    result[step].Add($"Blocked: The field is to be signed after \"{steps[prerequisite].Field}\", which can never be signed.");
                }
            }
        }
    }

    /// <summary>The strongly connected components of a graph, in no particular order. Tarjan, done iteratively.</summary>
    private static List<List<int>> StronglyConnected(List<int>[] edges)
    {
        int n = edges.Length;
        int[] discovered = new int[n];
        int[] low = new int[n];
        bool[] onStack = new bool[n];
        Array.Fill(discovered, -1);
        Stack<int> stack = new();
        List<List<int>> components = [];
        int time = 0;
        // Each work item is a step and the index of the next edge to examine; index 0 marks a
        // first visit, and a higher index means the child at index minus one has just finished.
        var work = new Stack<(int Step, int Edge)>();
        for (int start = 0; start < n; start++)
        {
            if (discovered[start] >= 0)
            {
                continue;
            }
            work.Push((start, 0));
            while (work.Count > 0)
            {
                var (step, edge) = work.Pop();
                if (edge == 0)
                {
                    discovered[step] = low[step] = time++;
                    stack.Push(step);
                    onStack[step] = true;
                }
                else
                {
                    // Back from an edge we walked: what it reaches says something about this step.
                    int target = edges[step][edge - 1];
                    low[step] = Math.Min(low[step], low[target]);
                }
                bool walked = false;
                for (int i = edge; i < edges[step].Count; i++)
                {
                    int target = edges[step][i];
                    if (discovered[target] < 0)
                    {
                        // The parent is pushed again to resume after this edge, below the child,
                        // so it runs only once the child's subtree is done.
                        work.Push((step, i + 1));
                        work.Push((target, 0));
                        walked = true;
                        break;
                    }
                    if (onStack[target])
                    {
                        low[step] = Math.Min(low[step], discovered[target]);
                    }
                }
                // A step roots a component only once all its edges are examined and no edge
                // reached a step discovered earlier that is still on the stack.
                if (walked || low[step] != discovered[step])
                {
                    continue;
                }
                List<int> component = [];
                int member;
                do
                {
                    // Everything above the root on the stack was reached from it and belongs to
                    // its component.
                    member = stack.Pop();
                    onStack[member] = false;
                    component.Add(member);
                }
                while (member != step);
                components.Add(component);
            }
        }
        return components;
    }

    private static bool IsCertification(PdfFile file, CosField field)
    {
        PdfDictionary? permissions = file.Catalog.GetDictionary(SignatureNames.Perms);
        PdfObject? entry = permissions?[SignatureNames.DocMdp];
        // When both the catalog's DocMDP entry and the field's value are indirect, they are
        // compared by object number. Otherwise the catalog entry is resolved and compared with the
        // field's signature dictionary.
        if (entry is PdfReference reference && field.Dictionary[SignatureNames.V] is PdfReference indirect)
        {
            return reference.Id.Number == indirect.Id.Number;
        }
        return entry is not null && WorkflowCos.Resolve(entry) == field.Signature;
    }

    /// <summary>
    /// A signature counts as a document timestamp when its Type is DocTimeStamp or its SubFilter
    /// names the RFC 3161 timestamp format.
    /// </summary>
    private static bool IsDocumentTimestamp(PdfDictionary signature)
        => SignatureNames.DocTimeStamp.Equals(signature.GetName(PdfName.Type)) || SignatureNames.Rfc3161.Equals(signature.GetName(SignatureNames.SubFilter));
}
