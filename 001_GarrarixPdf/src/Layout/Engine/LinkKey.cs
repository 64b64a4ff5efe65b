namespace Garrarix.Pdf.Layout.Engine;

using System.Runtime.CompilerServices;

/// <summary>The region of one laid-out link, keyed by the identity of its node.</summary>
internal sealed record LinkKey(Node Node)
{
    public static LinkKey Of(Node node) => new(node);

    public bool Equals(LinkKey? other) => other is not null && ReferenceEquals(Node, other.Node);

    /// <summary>
    /// Identity hash, matching Equals, so two equal-valued nodes keep separate link regions.
    /// </summary>
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(Node);
}
