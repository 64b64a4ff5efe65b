namespace Garrarix.Pdf.Graphics;

/// <summary>
/// One 3D projection in force on a <see cref="PdfCanvas"/>: the homography that carries the
/// user space it was entered in onto the page, and the state the projected drawing keeps.
/// </summary>
/// <param name="h">The map from the space the projection was entered in to the emission space.</param>
/// <param name="entryInverse">The inverse of the CTM when the projection was entered.</param>
/// <param name="emissionCtm">The CTM the content is written under: that of the outermost projection.</param>
/// <param name="options">How the projected drawing is carried out.</param>
/// <param name="outer">The projection this one is nested in, or <see langword="null"/>.</param>
internal sealed class Projection(
    Homography h, PdfMatrix entryInverse, PdfMatrix emissionCtm, PdfProjectionOptions options, Projection? outer)
{
    /// <summary>The map from the space the projection was entered in to the emission space.</summary>
    public Homography H { get; } = h;

    /// <summary>The inverse of the CTM when the projection was entered.</summary>
    public PdfMatrix EntryInverse { get; } = entryInverse;

    /// <summary>The CTM the emitted content is written under.</summary>
    public PdfMatrix EmissionCtm { get; } = emissionCtm;

    /// <summary>How the projected drawing is carried out.</summary>
    public PdfProjectionOptions Options { get; } = options;

    /// <summary>The projection this one is nested in.</summary>
    public Projection? Outer { get; } = outer;

    /// <summary>The path being built, in emitted coordinates.</summary>
    public PdfCanvas.ProjectedPath Path { get; } = new();

    /// <summary>The emitted bounds of the clipping region set so far, or <see langword="null"/> for none.</summary>
    public PdfRectangle? ClipBox { get; set; }

    /// <summary>The clip boxes saved with each <c>q</c> under this projection.</summary>
    public Stack<PdfRectangle?> SavedClips { get; } = new();

    /// <summary>Whether the warning that the mesh budget ran out has been given.</summary>
    public bool Warned { get; set; }

    /// <summary>How many more mesh pieces this projection may emit.</summary>
    public long PiecesLeft { get; set; } = options.MaxMeshPieces;

    /// <summary>The map from the user space under <paramref name="ctm"/> to the emission space.</summary>
    public Homography Combined(PdfMatrix ctm) => Homography.FromAffine(ctm * EntryInverse) * H;

    /// <summary>Maps a point of the user space under <paramref name="ctm"/> to the emission space.</summary>
    public PdfPoint Map(PdfMatrix ctm, double x, double y) => Combined(ctm).Map(x, y);
}
