using System.Diagnostics;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Imaging.Codecs;

namespace GarrarixPdf.Tests.Graphics;

/// <summary>
/// WebP files, lossy and lossless, loaded through <see cref="PdfImages"/>: each decodes to the
/// same pixels as the reference decoder gives.
/// </summary>
/// <remarks>Needs Debian's webp package (cwebp and dwebp).</remarks>
public class WebPTests
{
    [Theory]
    // Lossy with the normal loop filter and four segments, with the simple filter, and with
    // none; lossy with an alpha plane; lossless with alpha.
    [InlineData("-q 90 -segments 4 -sns 80 -f 60 -sharpness 3 -strong", false)]
    [InlineData("-q 70 -f 50 -nostrong", false)]
    [InlineData("-q 30 -f 0 -partition_limit 50", false)]
    [InlineData("-q 60 -alpha_filter best", true)]
    [InlineData("-lossless", true)]
    public void WebPDecodesToTheReferencePixels(string options, bool alpha)
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            // A 53 × 37 picture: neither side a whole number of macroblocks.
            var png = Path.Combine(dir.FullName, "in.png");
            File.WriteAllBytes(png, PngWriter.Encode(Picture(53, 37, alpha), 53, 37, alpha ? 4 : 3));
            var webp = Path.Combine(dir.FullName, "out.webp");
            Run("cwebp", $"-quiet {options} {png} -o {webp}");
            var pam = Path.Combine(dir.FullName, "out.pam");
            Run("dwebp", $"-quiet -pam {webp} -o {pam}");
            var expected = Pam(File.ReadAllBytes(pam), out var width, out var height);
            var data = File.ReadAllBytes(webp);

            Assert.Equal(ImageFormat.WebP, PdfImages.DetectFormat(data));
            var frame = PdfImages.Decode(data, false, null)[0];

            Assert.Equal((53, 37), (frame.Width, frame.Height));
            Assert.Equal((width, height), (frame.Width, frame.Height));
            for (var i = 0; i < width * height; i++)
            {
                Assert.True(expected[i * 4] == frame.Samples.Span[i * 3]
                    && expected[i * 4 + 1] == frame.Samples.Span[i * 3 + 1]
                    && expected[i * 4 + 2] == frame.Samples.Span[i * 3 + 2],
                    $"pixel {i % width}, {i / width}");
                Assert.Equal(expected[i * 4 + 3], alpha ? frame.Alpha.Span[i] : (byte)255);
            }

            // The image goes onto a page as an XObject, its alpha as a soft mask.
            var image = PdfImages.Load(data);
            var canvas = new PdfCanvas();
            canvas.DrawImage(image, 0, 0, 53, 37);
            Assert.Equal(53, image.Width);
            Assert.Contains(" Do", System.Text.Encoding.ASCII.GetString(canvas.Content.Span));
        }
        finally
        {
            dir.Delete(true);
        }
    }

    [Fact]
    public void AnOpaqueFrameBlendedOntoTheCanvasKeepsItsColours()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var png = Path.Combine(dir.FullName, "in.png");
            File.WriteAllBytes(png, PngWriter.Encode(Picture(9, 7, false), 9, 7, 3));
            var webp = Path.Combine(dir.FullName, "out.webp");
            Run("cwebp", $"-quiet -lossless {png} -o {webp}");
            // The still picture's VP8L chunk becomes the one frame of an animation, blended (flag
            // 0) over the empty canvas.
            byte[] still = File.ReadAllBytes(webp)[12..];
            byte[] anmf = [.. "ANMF"u8, .. BitConverter.GetBytes(16 + still.Length), 0, 0, 0, 0, 0, 0, 8, 0, 0, 6, 0, 0, 100, 0, 0, 0, .. still];
            byte[] chunks = [.. "VP8X"u8, 10, 0, 0, 0, 2, 0, 0, 0, 8, 0, 0, 6, 0, 0, .. "ANIM"u8, 6, 0, 0, 0, 0, 0, 0, 0, 0, 0, .. anmf];
            byte[] file = [.. "RIFF"u8, .. BitConverter.GetBytes(4 + chunks.Length), .. "WEBP"u8, .. chunks];

            var frame = PdfImages.Decode(file, false, null)[0];
            Assert.Equal(Picture(9, 7, false), frame.Samples.ToArray());
        }
        finally
        {
            dir.Delete(true);
        }
    }

    [Fact]
    public void DataNoCodecReadsOrADamagedWebPIsRefused()
    {
        Assert.Equal(ImageFormat.Unknown, PdfImages.DetectFormat("GIF7"u8));
        Assert.Throws<NotSupportedException>(() => PdfImages.Load(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }));

        // A RIFF/WEBP header with a VP8 chunk whose key frame start code is wrong.
        byte[] vp8 = [0, 0, 0, 0x9D, 0x01, 0x2B, 16, 0, 16, 0];
        byte[] file = [.. "RIFF"u8, 30, 0, 0, 0, .. "WEBP"u8, .. "VP8 "u8, 10, 0, 0, 0, .. vp8];
        Assert.Equal(ImageFormat.WebP, PdfImages.DetectFormat(file));
        Assert.Throws<InvalidDataException>(() => PdfImages.Load(file));
    }

    private static byte[] Picture(int width, int height, bool alpha)
    {
        var channels = alpha ? 4 : 3;
        var samples = new byte[width * height * channels];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var o = (y * width + x) * channels;
                samples[o] = (byte)(127 + 127 * Math.Sin(x / 7.0));
                samples[o + 1] = (byte)(127 + 127 * Math.Cos(y / 5.0));
                samples[o + 2] = (byte)(x * y);
                if (alpha)
                {
                    samples[o + 3] = (byte)(x * 4);
                }
            }
        }

        return samples;
    }

    private static void Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    // A PAM file from dwebp: a text header ending in ENDHDR, then RGBA rows.
    private static byte[] Pam(byte[] file, out int width, out int height)
    {
        var end = System.Text.Encoding.ASCII.GetString(file).IndexOf("ENDHDR\n", StringComparison.Ordinal) + 7;
        var header = System.Text.Encoding.ASCII.GetString(file, 0, end).Split('\n');
        width = int.Parse(header.First(l => l.StartsWith("WIDTH")).Split(' ')[1]);
        height = int.Parse(header.First(l => l.StartsWith("HEIGHT")).Split(' ')[1]);
        return file[end..];
    }
}
