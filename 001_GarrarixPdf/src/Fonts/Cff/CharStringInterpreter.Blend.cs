namespace Garrarix.Pdf.Fonts.Cff;

internal sealed partial class CharStringInterpreter
{
    /// <summary>The vsindex the cached region scalars were taken for.</summary>
    private int _blendScalarsFor = -1;

    /// <summary>
    /// The CFF2 <c>blend</c> operator: of the n values and their deltas for each region on the
    /// stack, n blended values stay, each its default plus its deltas weighted by the region
    /// scalars at the instance's coordinates.
    /// </summary>
    private void Blend()
    {
        if (_sp < 1)
        {
            throw new InvalidDataException("A CFF2 blend has no count.");
        }
        var n = (int)_stack[--_sp];
        if (_blendScalars is null || _blendScalarsFor != _vsindex)
        {
            _blendScalars = _font.RegionScalars(_vsindex, _coords);
            _blendScalarsFor = _vsindex;
        }
        var scalars = _blendScalars;
        var k = scalars.Length;
        var total = (long)n * (k + 1);
        if (n < 0 || total > _sp)
        {
            throw new InvalidDataException("A CFF2 blend has too few operands.");
        }
        var start = _sp - (int)total;
        for (var i = 0; i < n; i++)
        {
            var value = _stack[start + i];
            for (var j = 0; j < k; j++)
            {
                value += _stack[start + n + (i * k) + j] * scalars[j];
            }
            _stack[start + i] = value;
        }
        _sp = start + n;
    }
}
