/*
 * Checks what Inspect reports on readable PNGs and which error key it raises for each kind of
 * unreadable input. It also checks that SafePaths.Normalize makes paths full and refuses empty,
 * device and malformed ones.
 */
using System.Buffers.Binary;
using WebPStudio.Core;

namespace WebPStudio.Tests;

public sealed class InputTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly WebPConverter _converter = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void InspectGivesBytesDimensionsThumbnailAndAnalysis()
    {
        string file = _folder.Write("deep.png", TestImages.Png(300, 150, (x, y) => (x / 300.0, y / 150.0, .2, x < 150 ? 1 : .4), depth: 16, alpha: true));

        var info = _converter.Inspect(file);

        Assert.Equal((file, new FileInfo(file).Length, 300u, 150u), (info.Path, info.Bytes, info.Width, info.Height));
        // The 300 x 150 image gives a 96 x 48 thumbnail, so its 2:1 ratio is kept. With no cICP
        // chunk the 16-bit image counts as HdrNotSignaled.
        Assert.Equal((96, 48), TestImages.PngSize(info.Thumbnail));
        Assert.Equal((16u, true, "HdrNotSignaled"), (info.Analysis!.BitDepth, info.Analysis.HasTransparency, info.Analysis.DynamicRangeKey));
        var plain = _converter.Inspect(_folder.Write("plain.png", TestImages.Photo(10, 10))).Analysis!;
        Assert.Equal((8u, false), (plain.BitDepth, plain.HasTransparency));
    }

    [Fact]
    public void UnreadableFilesAreRefusedWithTheirOwnMessage()
    {
        byte[] gifFrame = [0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 1, 0];
        byte[] animatedGif = [.. "GIF89a"u8, 1, 0, 1, 0, 0x80, 0, 0, 0, 0, 0, 255, 255, 255, .. gifFrame, .. gifFrame, 0x3B];
        byte[] animationControl = new byte[8];
        // An acTL payload is the frame count followed by the play count, each a big-endian 4-byte
        // value, so this one announces two frames.
        BinaryPrimitives.WriteInt32BigEndian(animationControl, 2);
        byte[] png = TestImages.Photo(8, 8);

        // Valid PNG bytes saved under a .txt name must still give Error.Format.
        TestImages.AssertRefused("Error.Format", () => _converter.Inspect(_folder.Write("notes.txt", png)));
        TestImages.AssertRefused("Error.FileSize", () => _converter.Inspect(_folder.Write("empty.png", [])));
        TestImages.AssertRefused("Error.Animation", () => _converter.Inspect(_folder.Write("animated.gif", animatedGif)));
        // The first 33 bytes are the 8-byte PNG signature and the 25-byte IHDR chunk (4 length + 4
        // type + 13 data + 4 CRC), so the inserted chunk comes straight after IHDR.
        TestImages.AssertRefused("Error.Apng", () => _converter.Inspect(_folder.Write("animated.png", [.. png[..33], .. TestImages.Chunk("acTL", animationControl), .. png[33..]])));
        TestImages.AssertRefused("Error.Image", () => _converter.Inspect(_folder.Write("corrupt.png", [.. png[..33], .. TestImages.Chunk("IDAT", [1, 2, 3, 4]), .. TestImages.Chunk("IEND", [])])));
        TestImages.AssertRefused("Error.MissingFile", () => _converter.Inspect(Path.Combine(_folder.Path, "gone.png")));
    }

    [Fact]
    public void PathsAreMadeFullAndDevicePathsRefused()
    {
        Assert.Equal(Path.GetFullPath("images/a.png"), SafePaths.Normalize("images/a.png"));
        // The cases are empty and blank paths, device paths written with backslashes or with
        // forward slashes, and a name holding a NUL character, which Path.GetFullPath rejects.
        foreach (string path in new[] { "", "  ", @"\\.\PhysicalDrive0", "//?/C:/x.png", "bad\0name.png" })
        {
            TestImages.AssertRefused("Error.Path", () => SafePaths.Normalize(path));
        }
    }
}
