using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using WebPStudio.Core;

namespace WebPStudio.Tests;

/// <summary>Writes the small images that the tests use, and a folder that is removed afterwards.</summary>
internal static class TestImages
{
    /// <summary>A colour (RGB, or RGBA with alpha) or gray (from R) PNG of 8 or 16 bits; extra chunks go before IDAT.</summary>
    public static byte[] Png(int width, int height, Func<int, int, (double R, double G, double B, double A)> pixel, int depth = 8, bool alpha = false, bool gray = false, params byte[][] chunks)
    {
        int channels = (gray ? 1 : 3) + (alpha ? 1 : 0), bytes = depth / 8, maximum = (1 << depth) - 1;
        var raw = new MemoryStream();
        for (int y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            for (int x = 0; x < width; x++)
            {
                var (r, g, b, a) = pixel(x, y);
                foreach (double value in (gray ? new[] { r, a } : new[] { r, g, b, a }).Take(channels))
                {
                    int sample = (int)Math.Round(Math.Clamp(value, 0, 1) * maximum);
                    if (bytes == 2) raw.WriteByte((byte)(sample >> 8));
                    raw.WriteByte((byte)sample);
                }
            }
        }

        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true)) raw.WriteTo(zlib);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = (byte)depth;
        header[9] = (byte)((gray ? 0 : 2) + (alpha ? 4 : 0));
        return [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. Chunk("IHDR", header), .. chunks.SelectMany(c => c), .. Chunk("IDAT", compressed.ToArray()), .. Chunk("IEND", [])];
    }

    /// <summary>A photo-like image: smooth colour ramps with seeded noise on top.</summary>
    public static byte[] Photo(int width, int height, double noise = .15, int seed = 1)
    {
        var random = new Random(seed);
        double Noisy(double value) => value + (random.NextDouble() - .5) * noise;
        return Png(width, height, (x, y) => (Noisy(x / (double)width), Noisy(y / (double)height), Noisy(.5), 1));
    }

    public static byte[] Chunk(string type, byte[] data)
    {
        var chunk = new byte[data.Length + 12];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
        data.CopyTo(chunk, 8);
        uint crc = uint.MaxValue;
        foreach (byte value in chunk.AsSpan(4, data.Length + 4))
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0 : 0xEDB88320);
        }

        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(data.Length + 8), ~crc);
        return chunk;
    }

    /// <summary>The 8-bit RGBA pixels of an image file, as the engine decodes it.</summary>
    public static byte[] Pixels(string path)
    {
        using var image = new ImageMagick.MagickImage(File.ReadAllBytes(path), new ImageMagick.MagickReadSettings());
        return image.ToByteArray(ImageMagick.MagickFormat.Rgba);
    }

    /// <summary>The width and height in a PNG's IHDR.</summary>
    public static (int Width, int Height) PngSize(byte[] png) => (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));

    /// <summary>The message that the window shows for an action's error, and the key behind it.</summary>
    public static void AssertRefused(string key, Action action)
    {
        var error = Record.Exception(action);
        Assert.NotNull(error);
        Assert.Equal(TextCatalog.Get(key), TextCatalog.ForException(error));
    }
}

internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("webpstudio-").FullName;

    public string Output => System.IO.Path.Combine(Path, "out");

    public string Write(string name, byte[] bytes)
    {
        string file = System.IO.Path.Combine(Path, name);
        File.WriteAllBytes(file, bytes);
        return file;
    }

    public void Dispose() => Directory.Delete(Path, true);
}
