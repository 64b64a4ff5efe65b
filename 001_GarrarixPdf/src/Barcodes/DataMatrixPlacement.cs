namespace Garrarix.Pdf.Barcodes;

using System.Linq;

/// <summary>
/// The ECC 200 module placement algorithm ("the Utah algorithm"), mapping each module of
/// the data region of a symbol to a bit of the interleaved, error-corrected codeword
/// stream. The algorithm has no data dependence between steps, so one instance serves both
/// the encoder, which drives the modules, and the decoder, which reads them.
/// </summary>
internal sealed class DataMatrixPlacement
{
    /// <summary>
    /// A cell holds int.MinValue until placement reaches it, which keeps "not yet placed" apart
    /// from the fill values −2 and −3 and from bit indices, which are 0 or more.
    /// </summary>
    private readonly int[] _cells;
    private int _rows;
    private int _columns;

    /// <summary>
    /// Initializes a new instance of the <see cref="DataMatrixPlacement"/> class for a
    /// data region of <paramref name="rows"/> × <paramref name="columns"/> modules.
    /// </summary>
    public DataMatrixPlacement(int rows, int columns)
    {
        _rows = rows;
        _columns = columns;
        _cells = Enumerable.ToArray(Enumerable.Repeat(int.MinValue, _rows * _columns));
    }

    /// <summary>
    /// Runs the placement algorithm. Afterwards every cell of the data region holds either
    /// a codeword bit (<see cref="Cell"/> ≥ 0) or one of the corner fill modules — see the
    /// <c>Cell</c> documentation for the encoding.
    /// </summary>
    public void Place()
    {
        // Placement starts at row 4, column 0. Position counts codewords and advances once for
        // each Utah shape or corner pattern placed.
        int position = 0;
        int row = 4;
        int column = 0;

        // Each pass sweeps one diagonal up and to the right, then the next one down and to the
        // left. The corner patterns are only reached at pass starts, with column 0 or 2.
        do
        {
            if (row == _rows && column == 0)
            {
                Corner1(position++);
            }

            // The column-count tests pick at most one of corners 2 and 3. A width with columns % 8
            // == 4 is divisible by 4, so the two never both apply.
            if (row == _rows - 2 && column == 0 && _columns % 4 != 0)
            {
                Corner2(position++);
            }

            if (row == _rows - 2 && column == 0 && _columns % 8 == 4)
            {
                Corner3(position++);
            }

            if (row == _rows + 4 && column == 2 && _columns % 8 == 0)
            {
                Corner4(position++);
            }

            do
            {
                // The diagonal may start outside the region. Cells already filled by a wrapped
                // module or a corner pattern are skipped, and those skips do not use up a
                // position.
                if (row < _rows && column >= 0 && !IsSet(row, column))
                {
                    Utah(row, column, position++);
                }

                row -= 2;
                column += 2;
            }
            while (row >= 0 && column < _columns);

            // Moves from the end of the upward sweep to the start of the downward one. The step
            // back at the end of the pass keeps consecutive diagonals two columns apart.
            row++;
            column += 3;

            do
            {
                if (row >= 0 && column < _columns && !IsSet(row, column))
                {
                    Utah(row, column, position++);
                }

                row += 2;
                column -= 2;
            }
            while (row < _rows && column >= 0);

            row += 3;
            column++;
        }
        while (row < _rows || column < _columns);

        // Some sizes leave the bottom-right 2×2 block untouched. It then gets a fixed
        // checkerboard: dark at the corner and at its diagonal neighbour, light on the other two.
        if (!IsSet(_rows - 1, _columns - 1))
        {
            _cells[((_rows - 1) * _columns) + _columns - 1] = -2;
            _cells[((_rows - 2) * _columns) + _columns - 2] = -2;
            _cells[((_rows - 1) * _columns) + _columns - 2] = -3;
            _cells[((_rows - 2) * _columns) + _columns - 1] = -3;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the module at <paramref name="row"/> and
    /// <paramref name="column"/> is dark in a filled data region, given the
    /// error-corrected <paramref name="codewords"/>.
    /// </summary>
    public bool IsDark(int row, int column, byte[] codewords)
    {
        int cell = _cells[(row * _columns) + column];

        if (cell < 0)
        {
            // -2 marks a dark corner fill module; other negative values are light.
            return cell == -2;
        }

        // A cell value splits into a codeword index and a bit, where bit 0 is the most
        // significant. For example, cell 21 is codeword 2, mask 0x80 >> 5 = 0x04.
        return (codewords[cell >> 3] & (0x80 >> (cell & 7))) != 0;
    }

    /// <summary>
    /// Gets the cell mapping of the data region: 0 or greater identifies a codeword bit
    /// (position × 8 + bit) with the most significant bit first, and the negative values
    /// −2 and −3 the dark and light fill modules of the bottom-right corner when the
    /// placement leaves it unused.
    /// </summary>
    public int Cell(int row, int column) => _cells[(row * _columns) + column];

    private bool IsSet(int row, int column) => _cells[(row * _columns) + column] != int.MinValue;

    // One module of the Utah pattern. Positions which fall over the edge of the region are
    // wrapped around; diagonally over the top or left edge they get an extra wrap offset so
    // the placement stays consistent on rectangular symbols.
    private void Module(int row, int column, int position, int bit)
    {
        // Wrapping over the top also shifts the column. With 10 rows, (10 + 4) % 8 = 6, so the
        // column moves by 4 − 6 = −2.
        if (row < 0)
        {
            row += _rows;
            column += 4 - ((_rows + 4) % 8);
        }

        if (column < 0)
        {
            column += _columns;
            row += 4 - ((_columns + 4) % 8);
        }

        // Wrapping past the bottom only subtracts the height, with no column shift.
        if (row >= _rows)
        {
            row -= _rows;
        }

        // A later write to the same cell replaces an earlier one without any check.
        _cells[(row * _columns) + column] = (position * 8) + bit;
    }

    private void Utah(int row, int column, int position)
    {
        // Bit 0 lands two rows up and two columns left of the anchor, and bit 7 lands on the
        // anchor itself.
        Module(row - 2, column - 2, position, 0);
        Module(row - 2, column - 1, position, 1);
        Module(row - 1, column - 2, position, 2);
        Module(row - 1, column - 1, position, 3);
        Module(row - 1, column, position, 4);
        Module(row, column - 2, position, 5);
        Module(row, column - 1, position, 6);
        Module(row, column, position, 7);
    }

    private void Corner1(int position)
    {
        Module(_rows - 1, 0, position, 0);
        Module(_rows - 1, 1, position, 1);
        Module(_rows - 1, 2, position, 2);
        Module(0, _columns - 2, position, 3);
        Module(0, _columns - 1, position, 4);
        Module(1, _columns - 1, position, 5);
        Module(2, _columns - 1, position, 6);
        Module(3, _columns - 1, position, 7);
    }

    private void Corner2(int position)
    {
        Module(_rows - 3, 0, position, 0);
        Module(_rows - 2, 0, position, 1);
        Module(_rows - 1, 0, position, 2);
        Module(0, _columns - 4, position, 3);
        Module(0, _columns - 3, position, 4);
        Module(0, _columns - 2, position, 5);
        Module(0, _columns - 1, position, 6);
        Module(1, _columns - 1, position, 7);
    }

    private void Corner3(int position)
    {
        Module(_rows - 3, 0, position, 0);
        Module(_rows - 2, 0, position, 1);
        Module(_rows - 1, 0, position, 2);
        Module(0, _columns - 2, position, 3);
        Module(0, _columns - 1, position, 4);
        Module(1, _columns - 1, position, 5);
        Module(2, _columns - 1, position, 6);
        Module(3, _columns - 1, position, 7);
    }

    private void Corner4(int position)
    {
        Module(_rows - 1, 0, position, 0);
        Module(_rows - 1, _columns - 1, position, 1);
        Module(0, _columns - 3, position, 2);
        Module(0, _columns - 2, position, 3);
        Module(0, _columns - 1, position, 4);
        Module(1, _columns - 3, position, 5);
        Module(1, _columns - 2, position, 6);
        Module(1, _columns - 1, position, 7);
    }
}
