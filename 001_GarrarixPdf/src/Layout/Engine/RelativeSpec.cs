using System;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>A relation resolved against its targets' drawn geometry after layout,
/// optionally drawn in its own layer and as an artifact.</summary>
internal abstract class RelativeSpec
{
    /// <summary>
    /// Null draws the relation in no layer of its own.
    /// </summary>
    public string? Layer { get; set; }

    /// <summary>
    /// Null leaves the relation untagged as an artifact.
    /// </summary>
    public LayerArtifact? Artifact { get; set; }

    public void Mark(LayerArtifact? artifact, string? layer)
    {
        // Null is allowed and means no artifact. An undefined value or the enum's default is
        // rejected before anything is stored.
        if (artifact is { } kind && (!Enum.IsDefined(kind) || kind == default))
            throw new ArgumentOutOfRangeException(nameof(artifact), artifact,
                "A connector, or content placed next to an element, is drawn outside the " +
                "reading order: mark it as Background, Pagination or Layout.");
        Artifact = artifact;
        // The layer name is checked only after the artifact passes; it can throw too.
        Layer = ContentLayers.CheckName(layer, nameof(layer));
    }

    /// <summary>Drawn inside its own group, with its layer and artifact tag, when the
    /// relation asks for either, otherwise returned as is. The artifact bounds apply
    /// only when an artifact kind is set.</summary>
    public Drawn Wrap(Drawn paint, Rect? bounds = null) =>
        Layer is null && Artifact is null
            ? paint
            : new Group([paint], 0, 0)
            {
                Layer = Layer,
                Artifact = Artifact switch
                {
                    LayerArtifact.Background => ArtifactKind.Background,
                    LayerArtifact.Pagination => ArtifactKind.Pagination,
                    LayerArtifact.Layout => ArtifactKind.Layout,
                    _ => ArtifactKind.None
                },
                ArtifactBounds = Artifact is null ? null : bounds
            };

    public abstract string Describe();
}
