/*
 * Carries a RelativeSpec as a layer item, passing null and Visibility.Always to its base.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed class RelativeLayerItem : LayerItem
{
    public RelativeLayerItem(RelativeSpec spec) : base(null, Visibility.Always)
    {
        Spec = spec;
    }

    public RelativeSpec Spec { get; }

    public override string Describe() => Spec.Describe();
}
