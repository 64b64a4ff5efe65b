namespace Garrarix.Pdf.Barcodes;

internal static partial class QrDecoder
{
    /// <summary>
    /// The data codewords of a received symbol, de-interleaved and corrected block by block; null when a
    /// block holds more errors than its check codewords can correct.
    /// </summary>
    private static byte[]? Correct(byte[] codewords, int version, QrErrorCorrection level)
    {
        int blocks = QrCode.Blocks(version, level), eccLength = QrCode.EccPerBlock(version, level);
        int raw = QrCode.RawDataModules(version) / 8;
        if (codewords.Length < raw) return null;
        int shortBlocks = blocks - raw % blocks, shortLength = raw / blocks;
        var all = new byte[blocks][];
        for (int j = 0; j < blocks; j++) all[j] = new byte[shortLength + (j < shortBlocks ? 0 : 1)];
        int at = 0;
        for (int i = 0; i <= shortLength; i++)
            for (int j = 0; j < blocks; j++)
            {
                if (i == shortLength - eccLength && j < shortBlocks) continue;
                // In a short block the check codewords sit one place earlier than in a long one.
                int index = j < shortBlocks && i > shortLength - eccLength ? i - 1 : i;
                all[j][index] = codewords[at++];
            }
        var data = new List<byte>(raw);
        foreach (byte[] block in all)
        {
            if (!ReedSolomon.Qr.Correct(block, eccLength)) return null;
            data.AddRange(block.AsSpan(0, block.Length - eccLength).ToArray());
        }
        return [.. data];
    }
}
