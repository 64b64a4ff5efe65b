/*
 * Carries a RelativeSpec in the node tree and describes itself through that spec.
 */
namespace Garrarix.Pdf.Layout.Engine;

internal sealed class RelativeNode : Node
{
    public RelativeNode(RelativeSpec spec)
    {
        Spec = spec;
    }

    public RelativeSpec Spec { get; }

    public override string Describe() => Spec.Describe();
}
