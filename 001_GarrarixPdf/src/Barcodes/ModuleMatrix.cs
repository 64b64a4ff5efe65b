namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The dark and light modules of a symbol, indexed column first: <c>[x, y]</c>, with x running
/// left to right and y top to bottom.
/// </summary>
public sealed class ModuleMatrix
{
    private readonly bool[] _modules;

    /// <summary>Creates an all-light matrix of the given size in modules.</summary>
    public ModuleMatrix(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        Width = width;
        Height = height;
        _modules = new bool[width * height];
    }

    /// <summary>The number of columns.</summary>
    public int Width { get; }

    /// <summary>The number of rows.</summary>
    public int Height { get; }

    /// <summary>Whether the module at column <paramref name="x"/> and row <paramref name="y"/> is dark.</summary>
    public bool this[int x, int y]
    {
        get => _modules[Index(x, y)];
        set => _modules[Index(x, y)] = value;
    }

    private int Index(int x, int y)
    {
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(x < 0 || x >= Width ? nameof(x) : nameof(y), $"({x}, {y}) lies outside the {Width} × {Height} matrix.");
        return y * Width + x;
    }

    /// <summary>The rows as <c>1</c>/<c>0</c> strings, one a line.</summary>
    public override string ToString()
    {
        var text = new System.Text.StringBuilder(Height * (Width + 1));
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++) text.Append(this[x, y] ? '1' : '0');
            text.Append('\n');
        }
        return text.ToString();
    }
}
