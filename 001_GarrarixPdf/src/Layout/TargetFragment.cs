namespace Garrarix.Pdf.Layout;

/// <summary>Which fragment of a split target content is anchored to.</summary>
public enum TargetFragment
{
    /// <summary>First.</summary>
    First,
    /// <summary>Last.</summary>
    Last,
    /// <summary>Every.</summary>
    Every,
}
