namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Where one element of the structure belongs, given as the path of steps that leads to it.</summary>
/// <param name="Path">The steps of the structure, from the root down.</param>
internal sealed record StructureHint(IReadOnlyList<StructureStep> Path)
{
    /// <summary>A hint made of a single step with the given role and key.</summary>
    public static StructureHint Of(string role, object? key) => new([new StructureStep(role, key)]);

    /// <summary>A hint made of the given steps, from the root down.</summary>
    public StructureHint(params StructureStep[] path) : this((IReadOnlyList<StructureStep>)path) { }
}

/// <summary>One element of the structure: the role it writes, and the key that identifies it to its parent.</summary>
/// <param name="Key">Identifies the element among its siblings.</param>
internal readonly record struct StructureStep(string Role, object? Key, string? ListNumbering = null);
