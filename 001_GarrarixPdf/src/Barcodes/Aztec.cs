using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// An Aztec Code symbol (ISO/IEC 24778): the bit stream in words with stuffed bits, its Reed-Solomon check
/// words, the layers wound round the bull's-eye, the mode message, and in a full symbol the reference grid.
/// </summary>
public sealed class Aztec
{
    private const int MaxLayers = 32;

    /// <summary>The codeword size by layer count; index 0 is the mode message's.</summary>
    private static readonly int[] WordSizes =
        [4, 6, 6, 8, 8, 8, 8, 8, 8, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12];

    private Aztec(bool compact, int layers, int dataWords, ModuleMatrix modules)
    {
        Compact = compact;
        Layers = layers;
        DataWords = dataWords;
        Modules = modules;
    }

    /// <summary>Whether the symbol is a compact one, with the small bull's-eye and at most four layers.</summary>
    public bool Compact { get; }

    /// <summary>The data layers round the core.</summary>
    public int Layers { get; }

    /// <summary>The data words, the check words left out.</summary>
    public int DataWords { get; }

    /// <summary>The modules, without a quiet zone.</summary>
    public ModuleMatrix Modules { get; }

    /// <summary>The side in modules: 15 for the smallest compact symbol.</summary>
    public int Size => Modules.Width;

    /// <summary>Encodes text: ASCII as it is, any other text as UTF-8 behind ECI 26.</summary>
    public static Aztec Encode(string text, AztecOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        options ??= AztecOptions.Default;
        bool ascii = Ascii.IsValid(text);
        int[] input = [.. Encoding.UTF8.GetBytes(text).Select(b => (int)b)];
        return Build(input, options.Eci ?? (ascii ? null : 26), options);
    }

    /// <summary>Encodes bytes as given.</summary>
    public static Aztec EncodeBytes(ReadOnlySpan<byte> data, AztecOptions? options = null)
    {
        options ??= AztecOptions.Default;
        int[] input = new int[data.Length];
        for (int i = 0; i < data.Length; i++) input[i] = data[i];
        return Build(input, options.Eci, options);
    }

    /// <summary>Encodes a GS1 element string: FNC1 first, and FNC1 for each group separator.</summary>
    public static Aztec EncodeGs1(Gs1ElementString data, AztecOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= AztecOptions.Default;
        var input = new List<int> { AztecEncoder.Fnc1 };
        foreach (char c in data.ToEncoded('\u001D')) input.Add(c == '\u001D' ? AztecEncoder.Fnc1 : c);
        return Build([.. input], options.Eci, options);
    }

    private static Aztec Build(int[] input, int? eci, AztecOptions options)
    {
        if (options.ErrorCorrectionPercent is < 0 or > 99)
            throw new ArgumentOutOfRangeException(nameof(options), options.ErrorCorrectionPercent, "The error correction is 0 to 99 percent of the symbol.");
        AztecBits bits = AztecEncoder.Encode(input, eci);
        int eccBits = bits.Count * options.ErrorCorrectionPercent / 100 + 11;
        int needed = bits.Count + eccBits;

        bool compact = false;
        int layers = 0, wordSize = 0, totalBits = 0;
        List<bool>? stuffed = null;
        bool found = false;
        for (int i = 0; i <= MaxLayers + 3 && !found; i++)
        {
            compact = i <= 3;
            layers = compact ? i + 1 : i - 3;
            if (layers < 1 || layers > (compact ? 4 : MaxLayers)) continue;
            if (options.Compact is { } wanted && wanted != compact) continue;
            if (options.Layers is { } fixedLayers && fixedLayers != layers) continue;
            totalBits = TotalBitsInLayers(layers, compact);
            if (needed > totalBits) continue;
            if (stuffed is null || wordSize != WordSizes[layers])
            {
                wordSize = WordSizes[layers];
                stuffed = Stuff(bits, wordSize);
            }
            int usable = totalBits - totalBits % wordSize;
            if (compact && stuffed.Count > wordSize * 64) continue;
            found = stuffed.Count + eccBits <= usable;
        }
        if (!found || stuffed is null)
            throw new ArgumentException("The data does not fit in an Aztec Code symbol of the size asked for.", nameof(input));

        List<bool> message = CheckWords(stuffed, totalBits, wordSize);
        int dataWords = stuffed.Count / wordSize;
        var mode = new List<bool>();
        if (compact)
        {
            Append(mode, layers - 1, 2);
            Append(mode, dataWords - 1, 6);
            mode = CheckWords(mode, 28, 4);
        }
        else
        {
            Append(mode, layers - 1, 5);
            Append(mode, dataWords - 1, 11);
            mode = CheckWords(mode, 40, 4);
        }

        // A full symbol's reference grid runs every sixteenth line from the centre, so the data lines skip it.
        int baseSize = (compact ? 11 : 14) + layers * 4;
        int[] map = new int[baseSize];
        int size;
        if (compact)
        {
            size = baseSize;
            for (int i = 0; i < baseSize; i++) map[i] = i;
        }
        else
        {
            size = baseSize + 1 + 2 * ((baseSize / 2 - 1) / 15);
            int originalCentre = baseSize / 2, centre = size / 2;
            for (int i = 0; i < originalCentre; i++)
            {
                int offset = i + i / 15;
                map[originalCentre - i - 1] = centre - offset - 1;
                map[originalCentre + i] = centre + offset + 1;
            }
        }

        var matrix = new ModuleMatrix(size, size);
        // Each layer is two modules deep, wound clockwise in four sides from the top left.
        for (int i = 0, rowOffset = 0; i < layers; i++)
        {
            int rowSize = (layers - i) * 4 + (compact ? 9 : 12);
            for (int j = 0; j < rowSize; j++)
            {
                int column = j * 2;
                for (int k = 0; k < 2; k++)
                {
                    if (message[rowOffset + column + k]) matrix[map[i * 2 + k], map[i * 2 + j]] = true;
                    if (message[rowOffset + rowSize * 2 + column + k]) matrix[map[i * 2 + j], map[baseSize - 1 - i * 2 - k]] = true;
                    if (message[rowOffset + rowSize * 4 + column + k]) matrix[map[baseSize - 1 - i * 2 - k], map[baseSize - 1 - i * 2 - j]] = true;
                    if (message[rowOffset + rowSize * 6 + column + k]) matrix[map[baseSize - 1 - i * 2 - j], map[i * 2 + k]] = true;
                }
            }
            rowOffset += rowSize * 8;
        }

        DrawModeMessage(matrix, compact, size, mode);
        int middle = size / 2;
        if (compact)
        {
            DrawBullsEye(matrix, middle, 5);
        }
        else
        {
            DrawBullsEye(matrix, middle, 7);
            for (int i = 0, j = 0; i < baseSize / 2 - 1; i += 15, j += 16)
                for (int k = middle & 1; k < size; k += 2)
                {
                    matrix[middle - j, k] = true;
                    matrix[middle + j, k] = true;
                    matrix[k, middle - j] = true;
                    matrix[k, middle + j] = true;
                }
        }
        return new Aztec(compact, layers, dataWords, matrix);
    }

    private static int TotalBitsInLayers(int layers, bool compact) => ((compact ? 88 : 112) + 16 * layers) * layers;

    private static void Append(List<bool> bits, int value, int width)
    {
        for (int i = width - 1; i >= 0; i--) bits.Add((value >> i & 1) != 0);
    }

    /// <summary>
    /// Cuts the stream into words; a word of all ones or all zeros in its first bits takes the opposite last
    /// bit, and the bit it displaces starts the next word. The last word is padded with ones.
    /// </summary>
    private static List<bool> Stuff(AztecBits bits, int wordSize)
    {
        var result = new List<bool>();
        int n = bits.Count, mask = (1 << wordSize) - 2;
        for (int i = 0; i < n; i += wordSize)
        {
            int word = 0;
            for (int j = 0; j < wordSize; j++)
                if (i + j >= n || bits[i + j]) word |= 1 << (wordSize - 1 - j);
            if ((word & mask) == mask)
            {
                Append(result, word & mask, wordSize);
                i--;
            }
            else if ((word & mask) == 0)
            {
                Append(result, word | 1, wordSize);
                i--;
            }
            else
            {
                Append(result, word, wordSize);
            }
        }
        return result;
    }

    /// <summary>The words and their check words, filling <paramref name="totalBits"/> with the odd bits in front.</summary>
    private static List<bool> CheckWords(List<bool> bits, int totalBits, int wordSize)
    {
        int dataWords = bits.Count / wordSize, totalWords = totalBits / wordSize;
        var words = new int[totalWords];
        for (int i = 0; i < dataWords; i++)
        {
            int word = 0;
            for (int j = 0; j < wordSize; j++) word = word << 1 | (bits[i * wordSize + j] ? 1 : 0);
            words[i] = word;
        }
        AztecReedSolomon.Of(wordSize).Encode(words.AsSpan(0, dataWords), words.AsSpan(dataWords));
        var result = new List<bool>(totalBits);
        Append(result, 0, totalBits % wordSize);
        foreach (int word in words) Append(result, word, wordSize);
        return result;
    }

    private static void DrawBullsEye(ModuleMatrix matrix, int centre, int size)
    {
        for (int i = 0; i < size; i += 2)
            for (int j = centre - i; j <= centre + i; j++)
            {
                matrix[j, centre - i] = true;
                matrix[j, centre + i] = true;
                matrix[centre - i, j] = true;
                matrix[centre + i, j] = true;
            }
        // The orientation marks at three corners of the mode message ring.
        matrix[centre - size, centre - size] = true;
        matrix[centre - size + 1, centre - size] = true;
        matrix[centre - size, centre - size + 1] = true;
        matrix[centre + size, centre - size] = true;
        matrix[centre + size, centre - size + 1] = true;
        matrix[centre + size, centre + size - 1] = true;
    }

    private static void DrawModeMessage(ModuleMatrix matrix, bool compact, int size, List<bool> mode)
    {
        int centre = size / 2;
        if (compact)
        {
            for (int i = 0; i < 7; i++)
            {
                int offset = centre - 3 + i;
                if (mode[i]) matrix[offset, centre - 5] = true;
                if (mode[i + 7]) matrix[centre + 5, offset] = true;
                if (mode[20 - i]) matrix[offset, centre + 5] = true;
                if (mode[27 - i]) matrix[centre - 5, offset] = true;
            }
        }
        else
        {
            for (int i = 0; i < 10; i++)
            {
                int offset = centre - 5 + i + i / 5;
                if (mode[i]) matrix[offset, centre - 7] = true;
                if (mode[i + 10]) matrix[centre + 7, offset] = true;
                if (mode[29 - i]) matrix[offset, centre + 7] = true;
                if (mode[39 - i]) matrix[centre - 7, offset] = true;
            }
        }
    }
}
