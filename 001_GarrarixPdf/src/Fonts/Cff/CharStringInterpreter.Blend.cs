namespace Garrarix.Pdf.Fonts.Cff;

internal sealed partial class CharStringInterpreter
{
    /// <summary>The vsindex whose region scalars <c>_blendScalars</c> holds.</summary>
    private int _blendVsindex;

    /// <summary>
    /// CFF2's blend: n default values, n × k deltas and the count n on the stack become the n
    /// values at the interpreter's location, each default plus its deltas weighted by the k
    /// region scalars of the current vsindex.
    /// </summary>
    private void Blend()
    {
        Need(1);
        int n = (int)_stack[--_sp];
        if (_blendScalars is null || _blendVsindex != _vsindex)
        {
            _blendScalars = _font.BlendScalars(_vsindex, _coords);
            _blendVsindex = _vsindex;
        }

        int k = _blendScalars.Length;
        long total = (long)n * (k + 1);
        if (n < 0 || total > _sp)
        {
            throw new InvalidDataException("A charstring blend has too few operands.");
        }

        int first = _sp - (int)total;
        for (int i = 0; i < n; i++)
        {
            double value = _stack[first + i];
            for (int j = 0; j < k; j++)
            {
                value += _blendScalars[j] * _stack[first + n + i * k + j];
            }

            _stack[first + i] = value;
        }

        _sp = first + n;
    }
}
