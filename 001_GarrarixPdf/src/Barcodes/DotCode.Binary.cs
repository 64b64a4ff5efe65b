namespace Garrarix.Pdf.Barcodes;

internal sealed partial class DotCode
{
    private sealed partial class Encoder
    {
        /// <summary>
        /// Writes the gathered binary values, up to five of them read as one number in base 259, as one more
        /// codeword than there are values in base 103, the most significant first; five values make six codewords.
        /// </summary>
        private void FinishBinary()
        {
            if (_binaryCount == 0) return;
            long value = 0;
            for (int i = 0; i < _binaryCount; i++) value = value * 259 + _binaryValues[i];
            var digits = new int[_binaryCount + 1];
            for (int i = digits.Length - 1; i >= 0; i--)
            {
                digits[i] = (int)(value % 103);
                value /= 103;
            }
            foreach (int digit in digits) Add(digit);
            _binaryCount = 0;
        }
    }
}
