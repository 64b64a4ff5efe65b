namespace Garrarix.Pdf.Graphics;

/// <summary>A saved graphics state that is restored when the scope is disposed.</summary>
public readonly struct PdfCanvasScope : IDisposable, IEquatable<PdfCanvasScope>
{
    /// <summary>
    /// This is null only in default(PdfCanvasScope). Dispose then does nothing, and Canvas throws.
    /// </summary>
    private readonly PdfCanvas? _canvas;
    private readonly int _depth;

    internal PdfCanvasScope(PdfCanvas canvas, int depth)
    {
        _canvas = canvas;
        _depth = depth;
    }

    /// <summary>The canvas whose state this scope saved.</summary>
    public PdfCanvas Canvas => _canvas ?? throw new InvalidOperationException("This scope was not created by PdfCanvas.Save().");

    public static bool operator ==(PdfCanvasScope left, PdfCanvasScope right) => left.Equals(right);

    public static bool operator !=(PdfCanvasScope left, PdfCanvasScope right) => !left.Equals(right);

    /// <summary>Restores the saved state; throws when an inner state is still saved.</summary>
    public void Dispose()
    {
        if (_canvas == null)
        {
            return;
        }
        // The scope must match the current depth, so scopes close innermost first; disposing an
        // outer scope while an inner one is open throws.
        if (_canvas.SavedStateDepth != _depth)
        {
            throw new InvalidOperationException($"The canvas scope cannot be closed: {_canvas.SavedStateDepth} state(s) are saved, but the scope opened state {_depth}. Restore inner states first, and dispose each scope once.");
        }
        _canvas.RestoreState();
    }

    /// <summary>
    /// Scopes are equal when they share a canvas reference and a depth.
    /// </summary>
    public bool Equals(PdfCanvasScope other) => ReferenceEquals(_canvas, other._canvas) && _depth == other._depth;

    public override bool Equals(object? obj) => obj is PdfCanvasScope other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(_canvas, _depth);
}
