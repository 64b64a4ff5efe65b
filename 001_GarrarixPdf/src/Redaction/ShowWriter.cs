/*
 * Rebuilds a text-showing operation as a TJ array in a byte buffer. Begin resets all state and
 * writes a prefix. Codes are gathered and written as one hex string whenever a nonzero adjustment
 * comes between them, and consecutive adjustments are summed into one number. Insert writes a
 * replacement target's pieces, wrapping them in Tz operators when the target was condensed, and
 * Finish closes any open array and copies the buffer out. Modified records whether Remove or
 * Insert was called.
 */
using Garrarix.Pdf.Content;
using Garrarix.Pdf.Graphics;
using System.Buffers;

namespace Garrarix.Pdf.Redaction;

internal sealed class ShowWriter
{
    private const double Epsilon = 1e-9;
    private readonly ArrayBufferWriter<byte> _buffer = new();
    private readonly ArrayBufferWriter<byte> _codes = new();
    /// <summary>
    /// This is the sum of adjustments not yet written, and a total within Epsilon of zero is
    /// dropped.
    /// </summary>
    private double _pending;
    private bool _open;
    public bool Modified { get; private set; }

    public void Begin(ReadOnlySpan<byte> prefix)
    {
        _buffer.Clear();
        _codes.Clear();
        _pending = 0;
        _open = false;
        Modified = false;
        _buffer.Write(prefix);
    }

    public void AddCode(ReadOnlySpan<byte> code)
    {
        // A pending adjustment splits the hex string: the codes so far are written, then the
        // number, and the new code starts a fresh string.
        if (Math.Abs(_pending) > Epsilon)
        {
            FlushCodes();
            Open();
            ContentSyntax.WriteClampedNumber(_buffer, Math.Round(_pending, 3));
        }

        _pending = 0;
        _codes.Write(code);
    }

    public void AddAdjustment(double thousandths)
    {
        // Non-finite amounts are ignored, so they never reach the output.
        if (double.IsFinite(thousandths))
        {
            _pending += thousandths;
        }
    }

    public void Remove(double thousandths)
    {
        Modified = true;
        AddAdjustment(thousandths);
    }

    public void Insert(ReplaceTarget target, double horizontalScaling)
    {
        Modified = true;
        // Any open array is closed first, so the Tz operator falls between TJ operations rather
        // than inside an array.
        Close();
        if (Math.Abs(target.Scale - 1) > Epsilon)
        {
            // For example, a base scaling of 1.0 with a scale of 0.8 writes 80 Tz.
            ContentSyntax.WriteClampedNumber(_buffer, Math.Round(horizontalScaling * target.Scale * 100, 3));
            ContentSyntax.WriteOperator(_buffer, "Tz"u8);
        }

        foreach (object piece in target.Pieces)
        {
            if (piece is byte[] code)
            {
                AddCode(code);
            }
            else if (piece is double number)
            {
                AddAdjustment(number);
            }
        }

        if (target.FontSize != 0)
        {
            // A positive TJ number moves the pen back, so this cancels the advance the pieces add.
            // For example, a width of 12 at size 10 adds 1200. It stays inside the condensed Tz so
            // that it is scaled like the pieces.
            AddAdjustment(target.Width * 1000 / target.FontSize);
        }
        Close();
        if (Math.Abs(target.Scale - 1) > Epsilon)
        {
            // The base scaling is restored only after the array has been closed.
            ContentSyntax.WriteClampedNumber(_buffer, Math.Round(horizontalScaling * 100, 3));
            ContentSyntax.WriteOperator(_buffer, "Tz"u8);
        }
    }

    public void Finish(IBufferWriter<byte> output)
    {
        Close();
        output.Write(_buffer.WrittenSpan);
    }

    private void Open()
    {
        if (!_open)
        {
            _buffer.Write("["u8);
            _open = true;
        }
    }

    private void FlushCodes()
    {
        if (_codes.WrittenCount > 0)
        {
            Open();
            ContentSyntax.WriteHexString(_buffer, _codes.WrittenSpan);
            _codes.Clear();
        }
    }

    private void Close()
    {
        FlushCodes();
        if (Math.Abs(_pending) > Epsilon)
        {
            Open();
            ContentSyntax.WriteClampedNumber(_buffer, Math.Round(_pending, 3));
        }

        _pending = 0;
        if (_open)
        {
            _buffer.Write("] TJ\n"u8);
            _open = false;
        }
    }
}
