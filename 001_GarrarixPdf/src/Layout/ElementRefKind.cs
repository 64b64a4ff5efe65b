namespace Garrarix.Pdf.Layout;

/// <summary>What an element reference names.</summary>
public enum ElementRefKind
{
    /// <summary>Id.</summary>
    Id,
    /// <summary>Element.</summary>
    Element,
    /// <summary>Page.</summary>
    Page,
    /// <summary>Zone.</summary>
    Zone,
    /// <summary>Body area.</summary>
    BodyArea,
    /// <summary>Content area.</summary>
    ContentArea,
    /// <summary>Header.</summary>
    Header,
    /// <summary>Footer.</summary>
    Footer,
}
