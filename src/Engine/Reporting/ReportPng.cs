using System.Buffers.Binary;
using System.IO.Compression;

namespace VelreRo.SchemaCompare.Engine.Reporting;

/// <summary>
/// Decodes the report logo into the 8-bit RGB samples that the PDF writer embeds. Only 8-bit,
/// non-interlaced grey, RGB, grey+alpha and RGBA images are read; alpha is laid over white.
/// </summary>
internal static class ReportPng
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>Returns false, never throws, for anything it cannot decode.</summary>
    public static bool TryDecodeRgb(byte[] png, out int width, out int height, out byte[]? rgb)
    {
        width = height = 0;
        rgb = null;
        try
        {
            // The eight-byte PNG signature must lead the data. Anything else is refused before
            // chunks are read.
            if (png is null || png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(Signature))
                return false;

            int w = 0, h = 0, channels = 0;
            using var idat = new MemoryStream();
            // A chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, hence 12 extra
            // bytes. The CRC is not checked.
            for (var pos = 8; pos + 8 <= png.Length;)
            {
                var length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(pos));
                var type = System.Text.Encoding.ASCII.GetString(png, pos + 4, 4);
                // A length above int.MaxValue turns negative after the cast and is refused, as is
                // a chunk that runs past the end.
                if (length < 0 || pos + 12 + length > png.Length)
                    return false;
                var data = png.AsSpan(pos + 8, length);
                if (type == "IHDR")
                {
                    w = (int)BinaryPrimitives.ReadUInt32BigEndian(data);
                    h = (int)BinaryPrimitives.ReadUInt32BigEndian(data[4..]);
                    var bitDepth = data[8];
                    var colorType = data[9];
                    var interlace = data[12];
                    // Colour types 0, 2, 4 and 6 are grey, RGB, grey+alpha and RGBA. Palette
                    // images map to 0 channels and fail.
                    channels = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
                    if (bitDepth != 8 || interlace != 0 || channels == 0 || w <= 0 || h <= 0)
                        return false;
                }
                else if (type == "IDAT")
                {
                    // IDAT chunks are concatenated, because together they form one zlib stream.
                    idat.Write(data);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos += 12 + length;
            }
            if (channels == 0)
                return false;

            var stride = w * channels;
            // Each scanline starts with a filter-type byte, so a 10x2 RGB image needs 2 * (30 + 1)
            // = 62 bytes.
            var raw = new byte[(long)h * (stride + 1)];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                var read = 0;
                while (read < raw.Length)
                {
                    var n = z.Read(raw, read, raw.Length - read);
                    // A stream that ends early means truncated data and fails the decode.
                    if (n == 0) return false;
                    read += n;
                }
            }

            var pixels = new byte[(long)h * stride];
            for (var y = 0; y < h; y++)
            {
                var filter = raw[y * (stride + 1)];
                var src = y * (stride + 1) + 1;
                var row = y * stride;
                var prev = row - stride;
                for (var x = 0; x < stride; x++)
                {
                    // a, b and c are the left, upper and upper-left bytes of the same channel.
                    // Outside the image they count as 0.
                    int a = x >= channels ? pixels[row + x - channels] : 0;
                    int b = y > 0 ? pixels[prev + x] : 0;
                    int c = x >= channels && y > 0 ? pixels[prev + x - channels] : 0;
                    int predicted = filter switch
                    {
                        0 => 0,
                        1 => a,
                        2 => b,
                        3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => -1
                    };
                    if (predicted < 0) return false;
                    // The byte cast wraps modulo 256, as PNG unfiltering requires.
                    pixels[row + x] = (byte)(raw[src + x] + predicted);
                }
            }

            var output = new byte[(long)w * h * 3];
            for (long i = 0, o = 0; i < pixels.Length; i += channels, o += 3)
            {
                byte r, g, bl;
                int alpha = 255;
                if (channels <= 2)
                {
                    r = g = bl = pixels[i];
                    if (channels == 2) alpha = pixels[i + 1];
                }
                else
                {
                    r = pixels[i]; g = pixels[i + 1]; bl = pixels[i + 2];
                    if (channels == 4) alpha = pixels[i + 3];
                }
                output[o] = OverWhite(r, alpha);
                output[o + 1] = OverWhite(g, alpha);
                output[o + 2] = OverWhite(bl, alpha);
            }

            width = w;
            height = h;
            rgb = output;
            return true;
        }
        catch
        {
            width = height = 0;
            rgb = null;
            return false;
        }
    }

    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        if (pa <= pb && pa <= pc) return a;
        return pb <= pc ? b : c;
    }

    /// <summary>
    /// Blends over white with rounding: value 0 at alpha 128 gives (0 + 255 * 127 + 127) / 255 =
    /// 127.
    /// </summary>
    private static byte OverWhite(byte value, int alpha) =>
        (byte)((value * alpha + 255 * (255 - alpha) + 127) / 255);
}
