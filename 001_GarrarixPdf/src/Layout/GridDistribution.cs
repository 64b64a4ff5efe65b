namespace Garrarix.Pdf.Layout;

/// <summary>How the spare space of a grid is shared out.</summary>
public enum GridDistribution
{
    /// <summary>Start.</summary>
    Start,
    /// <summary>End.</summary>
    End,
    /// <summary>Center.</summary>
    Center,
    /// <summary>Space between.</summary>
    SpaceBetween,
    /// <summary>Space around.</summary>
    SpaceAround,
    /// <summary>Space evenly.</summary>
    SpaceEvenly,
    /// <summary>The same as <see cref="SpaceBetween"/>.</summary>
    Between = SpaceBetween,
    /// <summary>The same as <see cref="SpaceAround"/>.</summary>
    Around = SpaceAround,
    /// <summary>The same as <see cref="SpaceEvenly"/>.</summary>
    Evenly = SpaceEvenly,
}
