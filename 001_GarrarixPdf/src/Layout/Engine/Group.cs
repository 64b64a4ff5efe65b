using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// A set of drawn items placed together. The group can move, scale, rotate and clip its members, draw
/// them as one translucent or blended layer, carry them through a 3D transform, and wrap them in
/// optional content, a content layer or an artifact.
///
/// <para>The uncommon characteristics are kept in a separate record that is only allocated when one
/// of them is set, so an ordinary group stays small.</para>
/// </summary>
internal sealed class Group : Drawn
{
    private Rare? _rare;

    public Group(IReadOnlyList<Drawn> items, double dx, double dy)
    {
        Items = items;
        Dx = dx;
        Dy = dy;
    }

    public IReadOnlyList<Drawn> Items { get; }
    public bool Behind { get; init; }
    public double Dx { get; }
    public double Dy { get; }
    public double Scale { get; init; } = 1;
    public double Rotation { get; init; }

    /// <summary>
    /// Clips the members to a rectangle in layout space.
    /// </summary>
    public Rect? Clip { get; init; }

    public Visibility Visibility { get; init; }
    public double Opacity
    {
        get => _rare?.Opacity ?? 1;
        // Setting the default leaves the rare record unallocated. The getter's fallback of 1
        // matches the record's own default, so both paths read alike.
        init { if (value != 1 || _rare is not null) (_rare ??= new()).Opacity = value; }
    }

    /// <summary>
    /// Blends the group against the colours beneath it as one, so the result is one colour per pixel.
    /// A translucent layer drawn directly shows through, and shows through twice where two of its own
    /// parts lie over one another; as a group each pixel is covered once and then composited once.
    /// Held beside <see cref="Opacity"/> in the rare record.
    /// </summary>
    public PdfBlendMode? Blend
    {
        get => _rare?.Blend;
        init { if (value is not null || _rare is not null) (_rare ??= new()).Blend = value; }
    }

    /// <summary>
    /// Positions the group as a solid: its members are drawn onto the page and the whole is carried
    /// through the matrix, measured against <see cref="Box"/>.
    /// </summary>
    public TransformSpec? Transform
    {
        get => _rare?.Transform;
        init { if (value is not null || _rare is not null) (_rare ??= new()).Transform = value; }
    }

    /// <summary>
    /// How this group's own children lie in space, held beside <see cref="Transform"/> rather than in
    /// its place.
    /// </summary>
    public SceneSpec? Scene
    {
        get => _rare?.Scene;
        init { if (value is not null || _rare is not null) (_rare ??= new()).Scene = value; }
    }

    /// <summary>The frame a transform is measured against, in layout space.</summary>
    public Rect Box
    {
        get => _rare?.Box ?? default;
        init { if (value != default || _rare is not null) (_rare ??= new()).Box = value; }
    }

    public ArtifactKind Artifact { get; init; }

    public bool MarksArtifact => Artifact is not (ArtifactKind.None or ArtifactKind.Content);

    /// <summary>
    /// The bounds named on the artifact's marked content, which need not be the members'. Where none
    /// are given, the whole sheet is named.
    /// </summary>
    public Rect? ArtifactBounds
    {
        get => _rare?.ArtifactBounds;
        init { if (value is not null || _rare is not null) (_rare ??= new()).ArtifactBounds = value; }
    }

    public string? Layer { get; init; }

    internal bool IsOpaque => Opacity < 1 || Blend is not null || Transform is not null || Scene is not null;

    public override void Draw(RenderContext context)
    {
        // Groups nest and draw recursively, so a very deep nesting throws
        // InsufficientExecutionStackException here instead of overflowing the stack.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        // An empty group emits nothing at all, not even the artifact, optional-content or layer
        // wrappers.
        if (Items.Count == 0) return;
        var canvas = context.Canvas;

        // Where the caller names the range itself, that wins; otherwise the artifact covers the sheet.
        if (MarksArtifact) BackgroundArtifact.Begin(canvas, Artifact,
            ArtifactBounds is { } bounds ? context.OnPage(bounds) : context.Sheet);

        var optional = context.Renderer.OptionalContent(Visibility);
        if (optional is not null) canvas.BeginMarkedContent("OC", optional);

        var layer = Layer is null ? null : context.Renderer.ContentLayer(Layer);
        if (layer is not null) canvas.BeginMarkedContent("OC", layer);

        // The 3D drawing runs inside the transparency group, so opacity and blending apply once to
        // the projected result.
        if (Opacity < 1 || Blend is not null) context.Renderer.TransparencyGroup(context,
            Transform is not null || Scene is not null ? DrawIn3D : DrawItems, Opacity, Blend);
        else if (Transform is not null || Scene is not null) DrawIn3D(context);
        else DrawItems(context);

        // Closed in the reverse of the order opened (artifact, optional content, layer), so the
        // marked-content sequences nest.
        if (layer is not null) canvas.EndMarkedContent();
        if (optional is not null) canvas.EndMarkedContent();
        if (MarksArtifact) canvas.EndMarkedContent();
    }

    /// <summary>
    /// The transform this group applies: <see cref="TransformSpec.Matrix" /> about the box, composed
    /// with the perspective in force.
    /// </summary>
    internal PdfMatrix3D? Matrix(RenderContext context)
    {
        if (Transform is null) return null;
        var matrix = LayoutSpace.ToPdf(Transform.Matrix(Box), context.PageHeight);
        // Outermost first, the same composition DrawIn3D draws it in.
        return matrix * (context.Perspective ?? PdfMatrix3D.Identity);
    }

    private void DrawIn3D(RenderContext context)
    {
        var children = Scene is null ? (PdfMatrix3D?)null
            : LayoutSpace.ToPdf(Scene.Matrix(Box), context.PageHeight);
        // A scene that keeps its children in 3D sorts them as faces. Only then is the group's own
        // matrix folded into the sort rather than drawn as one plane.
        if (Scene is { Preserve3D: true })
        {
            DrawScene(context);
            return;
        }
        if (Matrix(context) is { } matrix) DrawPlane(context, matrix, children);
        else DrawFlat(context, children);
    }

    private void DrawFlat(RenderContext context, PdfMatrix3D? children)
    {
        // Restored in the finally block, so a throwing child cannot leave this group's children
        // perspective in force for its siblings.
        var outer = context.Perspective;
        context.Perspective = children;
        try { DrawItems(context); }
        finally { context.Perspective = outer; }
    }

    private void DrawPlane(RenderContext context, PdfMatrix3D matrix, PdfMatrix3D? children)
    {
        var outer = context.Perspective;
        // The span of this group's face is carried into the projection. The rectangle is in PDF
        // space, not in layout space like Area, so it is built afresh.
        var box = new PdfRectangle(Box.X, context.Y(Box.Bottom), Box.Right, context.Y(Box.Y));
        // The children's perspective has to end where the drawing does, so everything drawn inside
        // sees it and the outer one is restored afterwards.
        context.Canvas.Transform3D(matrix, _ =>
        {
            context.Perspective = children;
            context.TransformDepth++;
            try { DrawItems(context); }
            finally { context.TransformDepth--; context.Perspective = outer; }
        }, new PdfProjectionOptions
        {
            Bounds = box,
            BackfaceVisible = Transform!.BackfaceVisible,
        });
    }

    /// <summary>
    /// A group whose members are positioned afresh: drawn against its own parent directly and
    /// carried to its place by one matrix. The children of a depth-sorted list, which is to say a
    /// face of the scene.
    /// </summary>
    private bool Composes => Transform is not null
        && Scene is { Preserve3D: true } && IsPlain && Opacity >= 1 && Blend is null
        && Artifact is ArtifactKind.None && Visibility is Visibility.All && Layer is null;

    private void DrawScene(RenderContext context)
    {
        // The faces under one scene lie in a plane apiece, so they are ordered as whole planes by
        // the depth of each one's centre.
        var matrix = Matrix(context);
        var children = LayoutSpace.ToPdf(Scene!.Matrix(Box), context.PageHeight);
        var planes = new List<Plane>();
        // The scene's children matrix goes first, then this group's placed matrix. With no own
        // matrix the scene is on the flat tier, where clipping groups may still be entered.
        Collect(context, Items, [], matrix is { } m ? children * m : children, matrix is null, planes);
        // With no faces there is nothing to order, so the group draws as it would without the
        // scene.
        if (planes.Count == 0)
        {
            DrawOwn(context, matrix, children);
            return;
        }
        // The group's own content sorts at the depth of its box centre, among the faces; ties keep
        // document order, with the group's own content first.
        var origin = matrix is { } om ? om.Depth(Centre(context.PageHeight)) : 0;
        // Own content gets index -1. OrderBy is stable, so at an equal depth it draws before every
        // face, and faces keep document order.
        var pieces = planes.Select((f, i) => ((Plane?)f, f.Depth, i)).Append((null, origin, -1))
            .OrderBy(f => f.Depth).ThenBy(f => f.i).ToList();
        var deferred = context.Deferred;
        context.Deferred = deferred is null
            ? new(planes.Select(f => f.Target))
            // A copy, not the set itself: a face shared with an enclosing scene must return to the
            // set that held it once this one is done with it.
            : [..deferred, ..planes.Select(f => f.Target)];
        try
        {
            // A face is replayed in place. The group's own content is drawn only if something is
            // left once the deferred faces are skipped, so no empty plane is emitted.
            foreach (var (facePlane, _, _) in pieces)
                if (facePlane is { } plane) Replay(context, plane);
                else if (HasOwn(Items, context.Deferred)) DrawOwn(context, matrix, children);
        }
        finally
        {
            // Restored in the finally block, so faces of this scene are never hidden from drawing
            // that follows.
            context.Deferred = deferred;
        }
    }

    private void DrawOwn(RenderContext context, PdfMatrix3D? own, PdfMatrix3D scene)
    {
        if (own is { } matrix) DrawPlane(context, matrix, scene);
        else DrawFlat(context, scene);
    }

    /// <summary>
    /// True when some item would still draw: a non-group item or a transformed group outside the
    /// deferred set, or a plain group holding one.
    /// </summary>
    private static bool HasOwn(IReadOnlyList<Drawn> items, HashSet<Drawn> deferred) =>
        items.Any(i => !deferred.Contains(i) && (i is not Group g || g.Transform is not null || HasOwn(g.Items, deferred)));

    /// <summary>
    /// Box centre in PDF space with y flipped. A box at (10, 20) sized 100×40 on an 800-high page
    /// gives (60, 760).
    /// </summary>
    private PdfPoint Centre(double pageHeight) =>
        new(Box.X + Box.Width / 2, pageHeight - (Box.Y + Box.Height / 2));

    /// <summary>
    /// Collects the planes of a scene: one per group whose own transform positions it, with the
    /// plain groups that lie between it and the scene along the way in <paramref name="chain"/>.
    /// A group that carries a scene, translucency or blending is not entered, nor, off the flat tier,
    /// one that clips. A composing group is entered as well: it positions its children by its own
    /// matrix, so they have to be judged at the depth they actually draw at.
    /// </summary>
    private static void Collect(RenderContext context, IReadOnlyList<Drawn> items, Group[] chain,
        PdfMatrix3D? perspective, bool flat, List<Plane> found)
    {
        foreach (var item in items)
        {
            if (item is not Group g) continue;
            if (g.Transform is not null)
            {
                // Judged where the plane draws over this scene's origin. A group that composes is
                // entered as well, its members judged under its own placed matrix.
                var placed = LayoutSpace.ToPdf(g.Transform.Matrix(g.Box), context.PageHeight)
                    * (perspective ?? PdfMatrix3D.Identity);
                // The depth is measured at the face's own box centre under its placed matrix, so
                // faces sort against one another in one space.
                var depth = placed.Depth(g.Centre(context.PageHeight));
                var composes = g.Composes;
                found.Add(new(g, chain, perspective, depth, composes));
                if (composes)
                {
                    var children = LayoutSpace.ToPdf(g.Scene!.Matrix(g.Box), context.PageHeight)
                        * placed;
                    // A composing group is plain, so its members need no entry of their own. Its
                    // placed matrix rides in the perspective, and its chain stays the parent's.
                    Collect(context, g.Items, chain, children, false, found);
                }
                continue;
            }
            // Plain groups between the scene and a face are remembered in the chain, so replaying
            // the face can rebuild their state first.
            if (g.Scene is null && g.Opacity >= 1 && g.Blend is null && (flat || g.Clip is null))
                Collect(context, g.Items, [.. chain, g], g.Inner(context, perspective), flat, found);
        }
    }

    /// <summary>Draws one plane: its own transform, the children's, and what they reach.</summary>
    private static void Replay(RenderContext context, Plane plane)
    {
        var canvas = context.Canvas;
        var (ox, oy, kd) = context.Origin;
        var saved = context.Perspective;
        canvas.SaveState();
        // Enclosing groups are entered outermost first, rebuilding the clip, placement and origin
        // the face would have been drawn under.
        foreach (var enclosing in plane.Chain) enclosing.Enter(context);
        // Set after entering the chain: the recorded perspective already includes each enclosing
        // group's Inner mapping, and applying it again would double it.
        context.Perspective = plane.Perspective;
        var g = plane.Target;
        // A composing face goes straight to DrawPlane. Going through Draw would reach DrawScene
        // and sort its children again, though they are already faces of this scene.
        if (plane.Composes && g.Matrix(context) is { } own)
            g.DrawPlane(context, own, LayoutSpace.ToPdf(g.Scene!.Matrix(g.Box), context.PageHeight));
        else
            g.Draw(context);
        canvas.RestoreState();
        (context.Origin, context.Perspective) = ((ox, oy, kd), saved);
    }

    /// <summary>
    /// Whether this group places its members where they are: no offset, scale, clip or rotation, so
    /// entering it needs no graphics state and no matrix.
    /// </summary>
    private bool IsPlain => Dx == 0 && Dy == 0 && Scale == 1 && Clip is null && Rotation == 0;

    /// <summary>
    /// The matrix that carries a member of this group from its own frame into the parent's, for a
    /// group that actually moves, scales or turns anything.
    /// </summary>
    private PdfMatrix Placement(double pageHeight)
    {
        // Maps a member's layout origin, PDF (0, pageHeight), to PDF (Dx, pageHeight − Dy). Scale
        // 2, Dx 10, Dy 20, height 800 gives f = −820, and (0, 800) lands at (10, 780).
        if (Rotation == 0)
            return new PdfMatrix(Scale, 0, 0, Scale, Dx, pageHeight - Dy - Scale * pageHeight);
        var (sin, cos) = RotationMath.SinCos(Rotation);
        return new PdfMatrix(Scale * cos, Scale * sin, -Scale * sin, Scale * cos,
            Dx + pageHeight * Scale * sin, pageHeight - Dy - pageHeight * Scale * cos);
    }

    /// <summary>
    /// The perspective a group's <b>children</b> are projected with, which is not the one that
    /// carried the group into place. A plain group keeps the parent's perspective; one that moves,
    /// scales or turns its members has the parent's projection mapped into its own frame.
    /// </summary>
    private PdfMatrix3D? Inner(RenderContext context, PdfMatrix3D? perspective)
    {
        if (perspective is null || IsPlain) return perspective;
        // A point taken back through the placement lands on itself, so the parent's projection is
        // mapped into this group's own frame rather than applied to positions already moved.
        var own = PdfMatrix3D.FromAffine(Placement(context.PageHeight));
        // When the placement cannot be inverted, as with a scale of zero, the parent's perspective
        // is kept as it is.
        return own.TryInvert(out var back) ? own * perspective * back : perspective;
    }

    private void Enter(RenderContext context)
    {
        var canvas = context.Canvas;
        if (!IsPlain)
        {
            // The clip is set before the placement, so its rectangle is in the parent's
            // coordinates, not the members'.
            if (Clip is { } clip)
                canvas.Rectangle(clip.X, context.Y(clip.Bottom), clip.Width, clip.Height).Clip().EndPath();
            canvas.Transform(Placement(context.PageHeight));
        }
        // The origin is pure layout state and advances by the group's offset and scale.
        var (x, y, kd) = context.Origin;
        // kd is the scale gathered so far. Origin (5, 5, 2) with Dx 10, Dy 0 and Scale 3 becomes
        // (25, 5, 6).
        context.Origin = (x + kd * Dx, y + kd * Dy, kd * Scale);
        context.Perspective = Inner(context, context.Perspective);
    }

    private void DrawItems(RenderContext context)
    {
        var canvas = context.Canvas;
        var plain = IsPlain;
        var saved = context.Origin;
        var savedPerspective = context.Perspective;
        // A plain group's Enter emits no graphics operators, so there is no state to save.
        if (!plain) canvas.SaveState();

        Enter(context);

        // Children of a rotated group are drawn under a transform, so culling them against layout
        // bounds would be wrong.
        var oblique = Rotation != 0;
        if (oblique) context.TransformDepth++;

        foreach (var item in Items)
            if (context.Deferred?.Contains(item) != true) context.DrawItem(item);

        if (oblique) context.TransformDepth--;
        (context.Origin, context.Perspective) = (saved, savedPerspective);
        if (!plain) canvas.RestoreState();
    }

    /// <summary>The uncommon characteristics of a group; see <see cref="Group"/>.</summary>
    private sealed class Rare
    {
        public TransformSpec? Transform { get; set; }
        public SceneSpec? Scene { get; set; }
        public Rect Box { get; set; }
        public Rect? ArtifactBounds { get; set; }

        /// <summary>Null where none applies.</summary>
        public PdfBlendMode? Blend { get; set; }
        /// <summary>
        /// Matches the getter's fallback, so an allocated record without an opacity reads as fully
        /// opaque.
        /// </summary>
        public double Opacity { get; set; } = 1;
    }

    /// <summary>
    /// One face of a scene: the group that declared it, the groups between it and the scene, and the
    /// perspective in force at the point where the face's own matrix applies.
    /// </summary>
    private readonly record struct Plane(Group Target, Group[] Chain, PdfMatrix3D? Perspective, double Depth,
        bool Composes);
}
