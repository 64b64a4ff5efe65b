using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

internal static partial class PdfUaRules
{
    /// <summary>One structure element of the tree, with the standard type its role map leads to.</summary>
    internal sealed class StructureElement(PdfDictionary dictionary, PdfObjectId? id, string? type, string? standardType,
        StructureElement? parent, PdfDictionary? page)
    {
        /// <summary>The element's dictionary.</summary>
        public PdfDictionary Dictionary { get; } = dictionary;

        /// <summary>The element's object id, when it is an indirect object.</summary>
        public PdfObjectId? Id { get; } = id;

        /// <summary>The type its <c>/S</c> names.</summary>
        public string? Type { get; } = type;

        /// <summary>The standard type <see cref="Type"/> is or maps to; null when it reaches none.</summary>
        public string? StandardType { get; } = standardType;

        /// <summary>The parent element; null under the structure tree root.</summary>
        public StructureElement? Parent { get; } = parent;

        /// <summary>The page the element's content is on, its own <c>/Pg</c> or the nearest ancestor's.</summary>
        public PdfDictionary? Page { get; } = page;

        /// <summary>The child elements, in order.</summary>
        public List<StructureElement> Kids { get; } = [];

        /// <summary>Whether the element has any content: marked content or an object of its own.</summary>
        public bool HasContent { get; set; }
    }

    /// <summary>
    /// The structure tree of a file, read once: its elements in document order, and the marked
    /// content and objects they claim.
    /// </summary>
    internal sealed class StructureTree
    {
        /// <summary>Past this many elements the walk stops.</summary>
        private const int MaxElements = 1_000_000;

        private static readonly PdfName ObjKey = PdfName.Of("Obj");
        private readonly Dictionary<PdfDictionary, StructureElement> _byDictionary = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<(PdfObject Container, int Mcid), StructureElement> _byContent = new(ContentKeyComparer.Instance);
        private readonly Dictionary<PdfDictionary, StructureElement> _byObject = new(ReferenceEqualityComparer.Instance);

        private StructureTree(PdfDictionary? root) => Root = root;

        /// <summary>The structure tree root; null when the file has none.</summary>
        public PdfDictionary? Root { get; }

        /// <summary>Every element, parents before their kids.</summary>
        public List<StructureElement> Elements { get; } = [];

        /// <summary>The element a dictionary is, or null.</summary>
        public StructureElement? Find(PdfDictionary dictionary) => _byDictionary.GetValueOrDefault(dictionary);

        /// <summary>The element that claims a marked-content id of a page or a form, or null.</summary>
        public StructureElement? Owner(PdfObject container, int mcid) => _byContent.GetValueOrDefault((container, mcid));

        /// <summary>The element that claims an object (an annotation, say) through an object reference, or null.</summary>
        public StructureElement? OwnerOf(PdfDictionary obj) => _byObject.GetValueOrDefault(obj);

        /// <summary>Reads the catalog's structure tree, following the role map to standard types.</summary>
        public static StructureTree Read(ValidationRun run)
        {
            var root = run.Catalog.GetDictionary(Cos.StructTreeRoot);
            var tree = new StructureTree(root);
            if (root is null)
            {
                return tree;
            }
            var roleMap = root.GetDictionary(Cos.RoleMap);
            var known = new Dictionary<string, string?>(StringComparer.Ordinal);
            var stack = new Stack<(PdfObject? Kids, StructureElement? Parent, PdfDictionary? Page, int Depth)>();
            stack.Push((root[Cos.K], null, null, 0));
            while (stack.Count > 0 && tree.Elements.Count < MaxElements)
            {
                var (node, parent, page, depth) = stack.Pop();
                if (depth > ValidationRun.MaxDepth)
                {
                    run.NoteTooDeep((node as PdfReference)?.Id);
                    continue;
                }
                var kids = ValidationRun.SafeResolve(node) is PdfArray array ? array.ToList() : node is null ? [] : [node];
                // Kids are pushed in reverse, so they are read in their own order.
                var elements = new List<(PdfObject Kids, StructureElement Element)>();
                foreach (var kid in kids)
                {
                    switch (ValidationRun.SafeResolve(kid))
                    {
                        case PdfInteger mcid when parent is not null && page is not null:
                            tree._byContent.TryAdd((page, (int)Math.Clamp(mcid.Value, int.MinValue, int.MaxValue)), parent);
                            parent.HasContent = true;
                            break;
                        case PdfDictionary reference when Cos.Text(reference.Get(PdfName.Type)) == "MCR":
                            if (parent is not null && reference.Get(Cos.MCID) is PdfInteger id
                                && (ValidationRun.SafeResolve(reference.Get(Cos.Stm)) as PdfObject
                                    ?? ValidationRun.SafeResolve(reference.Get(Cos.Pg)) as PdfDictionary ?? page) is { } container)
                            {
                                tree._byContent.TryAdd((container, (int)Math.Clamp(id.Value, int.MinValue, int.MaxValue)), parent);
                                parent.HasContent = true;
                            }
                            break;
                        case PdfDictionary reference when Cos.Text(reference.Get(PdfName.Type)) == "OBJR":
                            if (parent is not null && ValidationRun.SafeResolve(reference.Get(ObjKey)) is PdfObject target)
                            {
                                var dictionary = target is PdfStream stream ? stream.Dictionary : target as PdfDictionary;
                                if (dictionary is not null)
                                {
                                    tree._byObject.TryAdd(dictionary, parent);
                                }
                                parent.HasContent = true;
                            }
                            break;
                        case PdfDictionary dictionary when !tree._byDictionary.ContainsKey(dictionary):
                            string? type = Cos.Text(dictionary.Get(Cos.S));
                            string? standard = type is null ? null
                                : StandardTypes.Contains(type) ? type
                                : PdfARules.MapsToStandard(type, roleMap, StandardTypes, known);
                            var own = ValidationRun.SafeResolve(dictionary.Get(Cos.Pg)) as PdfDictionary ?? page;
                            var element = new StructureElement(dictionary, Cos.IdOf(kid), type, standard, parent, own);
                            tree._byDictionary[dictionary] = element;
                            tree.Elements.Add(element);
                            parent?.Kids.Add(element);
                            if (dictionary[Cos.K] is { } grandchildren)
                            {
                                elements.Add((grandchildren, element));
                            }
                            break;
                    }
                }
                for (int i = elements.Count - 1; i >= 0; i--)
                {
                    stack.Push((elements[i].Kids, elements[i].Element, elements[i].Element.Page, depth + 1));
                }
            }
            return tree;
        }

        /// <summary>Compares content keys by the identity of their page or form, and the id.</summary>
        private sealed class ContentKeyComparer : IEqualityComparer<(PdfObject Container, int Mcid)>
        {
            public static readonly ContentKeyComparer Instance = new();

            public bool Equals((PdfObject Container, int Mcid) x, (PdfObject Container, int Mcid) y) =>
                ReferenceEquals(x.Container, y.Container) && x.Mcid == y.Mcid;

            public int GetHashCode((PdfObject Container, int Mcid) key) =>
                HashCode.Combine(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(key.Container), key.Mcid);
        }
    }
}
