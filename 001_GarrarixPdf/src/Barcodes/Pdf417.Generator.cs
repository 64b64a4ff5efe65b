namespace Garrarix.Pdf.Barcodes;

internal sealed partial class Pdf417
{
    /// <summary>
    /// The coefficients of (x − 3)(x − 3²)…(x − 3^count) modulo 929, constant term first and the leading 1
    /// left out, as the standard's tables list them; built once per count.
    /// </summary>
    private static int[] Generator(int count)
    {
        if (Generators[count] is { } cached) return cached;
        var product = new int[count + 1];
        product[0] = 1;
        int root = 1;
        for (int i = 1; i <= count; i++)
        {
            root = root * 3 % Modulus;
            // Multiplies by (x − root), from the highest term down so each step reads the previous product.
            for (int j = i; j >= 1; j--)
                product[j] = (product[j - 1] + (Modulus - product[j] * root % Modulus)) % Modulus;
            product[0] = (Modulus - product[0] * root % Modulus) % Modulus;
        }
        // product holds the highest term at index count; drop it and keep the constant term first.
        var generator = product[..count];
        Generators[count] = generator;
        return generator;
    }
}
