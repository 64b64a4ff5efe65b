/*
 * Describes a visibility expression as an immutable tree and converts it both ways to the PDF
 * array form. Each node is either a layer leaf or an And, Or or Not node over child expressions.
 * The public factories build the tree, Layers lists the distinct layers it names, and ToPdfObject
 * writes it for one document. Read rebuilds a tree from document objects and gives null for
 * anything it cannot interpret.
 */
namespace Garrarix.Pdf.Document;

using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

/// <summary>The kind of one operand of a visibility expression.</summary>
public enum PdfLayerExpressionKind
{
    /// <summary>The layer is on.</summary>
    Layer,

    /// <summary>Every operand is on.</summary>
    And,

    /// <summary>At least one operand is on.</summary>
    Or,

    /// <summary>The single operand is off.</summary>
    Not
}

/// <summary>
/// An expression that shows content while it is true: <see cref="PdfLayerExpression.Of"/> gives a
/// layer, and <see cref="PdfLayerExpression.And"/>, <see cref="PdfLayerExpression.Or"/> and
/// <see cref="PdfLayerExpression.Not"/> combine layers. Nesting is limited to 32 levels.
/// </summary>
public sealed class PdfLayerExpression
{
    /// <summary>
    /// Depth counts from 0 at the top node. ToPdfObject throws once depth goes past this value, and
    /// Read instead returns null.
    /// </summary>
    private const int MaxDepth = 32;
    private static readonly PdfName AndName = PdfName.Of("And");
    private static readonly PdfName OrName = PdfName.Of("Or");
    private static readonly PdfName NotName = PdfName.Of("Not");

    private PdfLayerExpression(PdfLayerExpressionKind kind, PdfLayer? layer, IReadOnlyList<PdfLayerExpression> operands)
    {
        Kind = kind;
        Layer = layer;
        Operands = operands;
    }

    public PdfLayerExpressionKind Kind { get; }

    /// <summary>The layer, for an expression of kind <see cref="PdfLayerExpressionKind.Layer"/>; otherwise null.</summary>
    public PdfLayer? Layer { get; }

    /// <summary>The operands of And, Or or Not; empty for a layer.</summary>
    public IReadOnlyList<PdfLayerExpression> Operands { get; }

    public static PdfLayerExpression Of(PdfLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        return new(PdfLayerExpressionKind.Layer, layer, []);
    }

    public static PdfLayerExpression And(params PdfLayerExpression[] operands) => Combine(PdfLayerExpressionKind.And, operands);

    public static PdfLayerExpression Or(params PdfLayerExpression[] operands) => Combine(PdfLayerExpressionKind.Or, operands);

    public static PdfLayerExpression Not(PdfLayerExpression operand)
    {
        ArgumentNullException.ThrowIfNull(operand);
        // A Not node always has exactly one operand, which is why ToString reads only Operands[0].
        return new(PdfLayerExpressionKind.Not, null, [operand]);
    }

    public override string ToString() => Kind switch
    {
        PdfLayerExpressionKind.Layer => "\"" + Layer!.Name + "\"",
        PdfLayerExpressionKind.Not => $"not {Operands[0]}",
        _ => "(" + string.Join(Kind == PdfLayerExpressionKind.And ? " and " : " or ", Operands) + ")"
    };

    /// <summary>
    /// Walks the tree with an explicit stack rather than recursion. Because operands are pushed in
    /// order and popped last-first, siblings are visited right to left. For And(A, Or(B, A)), it
    /// pops And, pushes A and Or, then pops Or and pushes B and A, and so yields A and then B.
    /// </summary>
    internal IEnumerable<PdfLayer> Layers()
    {
        HashSet<int> seen = [];
        Stack<PdfLayerExpression> stack = new([this]);
        while (stack.Count > 0)
        {
            PdfLayerExpression expression = stack.Pop();
            if (expression.Layer is { } layer)
            {
                // Layers are treated as duplicates by object number alone, so a layer that appears
                // twice is yielded only once.
                if (seen.Add(layer.Reference.Id.Number))
                {
                    yield return layer;
                }
                continue;
            }
            foreach (PdfLayerExpression operand in expression.Operands)
            {
                stack.Push(operand);
            }
        }
    }

    /// <summary>
    /// Each layer leaf must belong to the given document; otherwise CheckDocument throws. Other
    /// nodes become an array whose first entry is the operator name. For example, And(A, Not(B))
    /// becomes [/And refA [/Not refB]].
    /// </summary>
    internal PdfObject ToPdfObject(PdfDocument document, int depth = 0)
    {
        if (depth > MaxDepth)
        {
            throw new ArgumentException($"A visibility expression may nest at most {MaxDepth} levels.");
        }
        if (Kind == PdfLayerExpressionKind.Layer)
        {
            Layer!.CheckDocument(document, "expression");
            return Layer.Reference;
        }
        PdfArray array = [Kind == PdfLayerExpressionKind.And ? AndName : Kind == PdfLayerExpressionKind.Or ? OrName : NotName];
        foreach (PdfLayerExpression operand in Operands)
        {
            array.Add(operand.ToPdfObject(document, depth + 1));
        }
        return array;
    }

    internal static PdfLayerExpression? Read(PdfDocument document, PdfObject? value, int depth = 0)
    {
        if (depth > MaxDepth)
        {
            return null;
        }
        if (value is PdfReference reference)
        {
            // A reference only counts as a layer when it resolves to a dictionary whose /Type is
            // OCG. Any other reference is still tried as an array below.
            if (reference.Resolve() is PdfDictionary group && DocumentNames.OCG.Equals(group.GetName(PdfName.Type)))
            {
                return Of(document.Layers.Wrap(reference, group));
            }
        }
        // An operator array needs its name plus at least one operand. A stored [/And x] with a
        // single operand is therefore accepted.
        if (value?.Resolve() is not PdfArray { Count: >= 2 } array || array.Get(0) is not PdfName name)
        {
            return null;
        }
        PdfLayerExpressionKind? kind = name.Equals(AndName) ? PdfLayerExpressionKind.And
            : name.Equals(OrName) ? PdfLayerExpressionKind.Or
            : name.Equals(NotName) ? PdfLayerExpressionKind.Not : null;
        // A Not array must hold exactly one operand, so [/Not a b] is rejected.
        if (kind == null || (kind == PdfLayerExpressionKind.Not && array.Count != 2))
        {
            return null;
        }
        List<PdfLayerExpression> operands = [];
        for (int i = 1; i < array.Count; i++)
        {
            // One unreadable operand at any depth makes the whole expression null, rather than a
            // partial tree.
            if (Read(document, array[i], depth + 1) is not { } operand)
            {
                return null;
            }
            operands.Add(operand);
        }
        return new(kind.Value, null, operands);
    }

    private static PdfLayerExpression Combine(PdfLayerExpressionKind kind, PdfLayerExpression[] operands)
    {
        ArgumentNullException.ThrowIfNull(operands);
        if (operands.Length == 0 || Array.Exists(operands, static o => o == null))
        {
            throw new ArgumentException("An And or Or term needs one or more operands, none of them null.", nameof(operands));
        }
        // The spread copies the array, so later changes to the caller's params array do not reach
        // the expression.
        return new(kind, null, [.. operands]);
    }
}
