/*
 * Checks how the converter treats a PNG's cICP chunk: a PQ signal is tone-mapped to sRGB with a
 * warning and reported as HDR, an SDR signal passes without one, and Inspect refuses unsupported
 * or malformed chunks. Each test builds its PNGs through Hdr into a TempFolder that the class's
 * Dispose removes.
 */
using WebPStudio.Core;

namespace WebPStudio.Tests;

public sealed class ColourTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly WebPConverter _converter = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Writes a 32 x 16 PNG, with 16 passed as its depth, whose first colour value ramps across x
    /// while the others stay fixed, carrying the given extra chunks.
    /// </summary>
    private string Hdr(string name, params byte[][] chunks) => _folder.Write(name, TestImages.Png(32, 16, (x, y) => (x / 32.0, .6, .3, 1), 16, false, false, chunks));

    [Fact]
    public void PqSignalledPngIsToneMappedToSrgb()
    {
        // By the cICP code points of ITU-T H.273, 9/16/0/1 means BT.2020 primaries, the PQ
        // transfer, the identity matrix and full range.
        var result = _converter.Convert(Hdr("pq.png", TestImages.Chunk("cICP", [9, 16, 0, 1])), new ConversionOptions(_folder.Output, QualityMode.Manual));

        Assert.Contains("HdrMapped", result.Images[0].Warnings);
        Assert.Equal(("HdrPq", true, "cICP 9/16/0/1", 16u), (result.Analysis!.DynamicRangeKey, result.Analysis.ToneMapped, result.Analysis.ColorProfile, result.Analysis.BitDepth));
        Assert.Equal((32u, 16u), (result.Width, result.Height));

        // A gray image keeps its signal: it maps to the same pixels as the RGB image of that grey.
        byte[] Mapped(string name, bool gray) => TestImages.Pixels(_converter.Convert(_folder.Write(name, TestImages.Png(8, 8, (x, y) => (x / 8.0, x / 8.0, x / 8.0, 1), 8, true, gray, TestImages.Chunk("cICP", [9, 16, 0, 1]))), new ConversionOptions(_folder.Output, QualityMode.Lossless)).OutputPath);
        Assert.Equal(Mapped("rgb.png", false), Mapped("gray.png", true));
    }

    [Fact]
    public void SdrSignalIsNotCalledHdr()
    {
        // Primaries 1 and transfer 13 are BT.709 and sRGB, an SDR signal, so the test expects no
        // warning and no tone mapping.
        var result = _converter.Convert(Hdr("srgb.png", TestImages.Chunk("cICP", [1, 13, 0, 1])), new ConversionOptions(_folder.Output, QualityMode.Manual));

        Assert.Empty(result.Images[0].Warnings);
        Assert.Equal(("HdrNotSignaled", false), (result.Analysis!.DynamicRangeKey, result.Analysis.ToneMapped));
    }

    [Fact]
    public void UnsupportedOrBrokenCicpIsRefused()
    {
        byte[] badCrc = TestImages.Chunk("cICP", [9, 16, 0, 1]);
        // A PNG chunk ends with its 4-byte CRC, so flipping the last byte breaks the checksum.
        badCrc[^1] ^= 0xFF;

        TestImages.AssertRefused("Error.UnsupportedCicp", () => _converter.Inspect(Hdr("p3.png", TestImages.Chunk("cICP", [2, 16, 0, 1]))));
        TestImages.AssertRefused("Error.UnsupportedCicp", () => _converter.Inspect(Hdr("matrix.png", TestImages.Chunk("cICP", [9, 16, 1, 1]))));
        TestImages.AssertRefused("Error.ColorMetadata", () => _converter.Inspect(Hdr("crc.png", badCrc)));
        TestImages.AssertRefused("Error.ColorMetadata", () => _converter.Inspect(Hdr("twice.png", TestImages.Chunk("cICP", [9, 16, 0, 1]), TestImages.Chunk("cICP", [9, 16, 0, 1]))));
        TestImages.AssertRefused("Error.ColorMetadata", () => _converter.Inspect(Hdr("long.png", TestImages.Chunk("cICP", [9, 16, 0, 1, 0]))));
    }
}
