namespace Garrarix.Pdf.Designer.Editing;

/// <summary>Where a dropped or moved element lands, relative to its target element.</summary>
public enum DropPlacement
{
    /// <summary>Just before the target, as its sibling.</summary>
    Before,

    /// <summary>Just after the target, as its sibling.</summary>
    After,

    /// <summary>Inside the target, as its last child.</summary>
    Inside,
}
