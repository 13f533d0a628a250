/*
 * Checks how the settings types parse text input, enforce their limits and compute output sizes,
 * and how StructuralSimilarity scores RGBA buffers. Each refused input goes through
 * TestImages.AssertRefused, which requires the message shown for the exception to equal the
 * catalog text for the given key.
 */
using WebPStudio.Core;

namespace WebPStudio.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void CustomSizeKeepsOrIgnoresTheRatioAndUpscalesOnlyWhenAllowed()
    {
        // Keeping the ratio, 4000×3000 fits an 800×800 box at scale 0.2, giving 800×600.
        Assert.Equal((800u, 600u), ResizeSettings.Parse("800", "800", true, false).Calculate(4000, 3000));
        // Surrounding spaces are trimmed, and without the ratio the box size is used as is.
        Assert.Equal((800u, 800u), ResizeSettings.Parse(" 800", "800 ", false, false).Calculate(4000, 3000));
        // A 400×300 image already fits the box, so without upscaling it stays unchanged whether or
        // not the ratio is kept.
        Assert.Equal((400u, 300u), ResizeSettings.Parse("800", "800", true, false).Calculate(400, 300));
        Assert.Equal((400u, 300u), ResizeSettings.Parse("800", "800", false, false).Calculate(400, 300));
        // With upscaling allowed, 400×300 doubles to 800×600.
        Assert.Equal((800u, 600u), ResizeSettings.Parse("800", "800", true, true).Calculate(400, 300));
        Assert.Equal((800u, 800u), ResizeSettings.Parse("800", "800", false, true).Calculate(400, 300));
        // 10×5000 scaled by 0.02 gives a width of 0.2, which is raised to the 1-pixel minimum.
        Assert.Equal((1u, 100u), ResizeSettings.Parse("100", "100", true, false).Calculate(10, 5000));
    }

    [Fact]
    public void CustomSizesOutsideWebPsRangeAreRefused()
    {
        // Zero, 16384, empty, negative, decimal and non-numeric values are all refused.
        foreach (var (width, height) in new[] { ("0", "10"), ("10", "16384"), ("", "10"), ("-5", "10"), ("1.5", "10"), ("10", "ten") })
        {
            TestImages.AssertRefused("Error.Dimensions", () => ResizeSettings.Parse(width, height, true, false));
        }

        // 16383 is the largest accepted side.
        Assert.Equal(16_383u, ResizeSettings.Parse("16383", "1", true, false).Width);
        // Validate also catches a zero side that bypassed Parse through the constructor.
        TestImages.AssertRefused("Error.Dimensions", () => new ResizeSettings(0, 10, true, false).Validate());
    }

    [Fact]
    public void TargetSizeBudgetAndMinimumQualityAreChecked()
    {
        // The budget is given in kilobytes, so 200 becomes 204800 bytes.
        Assert.Equal(200L * 1024, new TargetSizeSettings(200, 50, false).Bytes);
        // 262144 KB is the highest accepted budget.
        new TargetSizeSettings(262_144, 100, false).Validate(QualityMode.Automatic, 1);
        // In Manual mode, the minimum quality may equal the manual quality (60) but may not exceed
        // it, as 61 shows below.
        new TargetSizeSettings(1, 60, false).Validate(QualityMode.Manual, 60);

        TestImages.AssertRefused("Error.TargetSize", () => new TargetSizeSettings(0, 50, false).Validate(QualityMode.Automatic, 82));
        TestImages.AssertRefused("Error.TargetSize", () => new TargetSizeSettings(262_145, 50, false).Validate(QualityMode.Automatic, 82));
        TestImages.AssertRefused("Error.MinimumQuality", () => new TargetSizeSettings(200, 0, false).Validate(QualityMode.Automatic, 82));
        TestImages.AssertRefused("Error.MinimumQuality", () => new TargetSizeSettings(200, 101, false).Validate(QualityMode.Lossless, 82));
        TestImages.AssertRefused("Error.MinimumQuality", () => new TargetSizeSettings(200, 61, false).Validate(QualityMode.Manual, 60));
    }

    [Fact]
    public void ResponsiveWidthsAreParsedAndChecked()
    {
        Assert.Equal([480, 768, 1280, 1920], ResponsiveSettings.Parse("480, 768, 1280, 1920").Widths);
        // Commas and spaces both separate widths, a trailing comma is ignored, and the given order
        // is kept rather than sorted.
        Assert.Equal([300, 200, 100], ResponsiveSettings.Parse(" 300,200  100, ").Widths);

        foreach (string widths in new[] { "", " , ", "0", "16384", "480; 768", "-480", "4.5" })
        {
            TestImages.AssertRefused("Error.ResponsiveWidths", () => ResponsiveSettings.Parse(widths));
        }
    }

    [Fact]
    public void SimilarityIsOneForTheSameImageAndFallsWithLostStructure()
    {
        var random = new Random(7);
        byte[] reference = new byte[32 * 32 * 4];
        random.NextBytes(reference);
        // Every alpha byte is made opaque, so only the colour channels differ between the buffers.
        for (int i = 3; i < reference.Length; i += 4) reference[i] = 255;
        byte[] flattened = [.. reference];
        // Setting every colour channel to 128 removes all structure, so the similarity must drop
        // below 0.1.
        for (int i = 0; i < flattened.Length; i++) if (i % 4 != 3) flattened[i] = 128;
        // Noise of -6 to +6, clamped to 0–255, changes only the colour channels.
        byte[] slightlyNoisy = reference.Select((value, i) => i % 4 == 3 ? value : (byte)Math.Clamp(value + random.Next(-6, 7), 0, 255)).ToArray();

        Assert.Equal(1, StructuralSimilarity.Measure(reference, [.. reference], 32, 32), 9);
        double slight = StructuralSimilarity.Measure(reference, slightlyNoisy, 32, 32), lost = StructuralSimilarity.Measure(reference, flattened, 32, 32);
        Assert.True(slight is > .9 and < 1, $"slight {slight}");
        Assert.True(lost < .1, $"lost {lost}");
    }

    [Fact]
    public void SimilarityIgnoresTheColourOfTransparentPixelsButNotAlphaItself()
    {
        byte[] reference = new byte[16 * 16 * 4];
        // Red ramps from 0 to 240 across every 16 pixels; the first half of the rows is fully
        // transparent and the rest is opaque.
        for (int i = 0; i < reference.Length; i += 4) (reference[i], reference[i + 3]) = ((byte)(i % 64 * 4), (byte)(i < reference.Length / 2 ? 0 : 255));
        byte[] recoloured = [.. reference], opaque = [.. reference];
        // In the transparent half, one copy changes the green channel and the other makes the
        // pixels opaque.
        for (int i = 0; i < reference.Length / 2; i += 4) (recoloured[i + 1], opaque[i + 3]) = (200, 255);

        Assert.Equal(1, StructuralSimilarity.Measure(reference, recoloured, 16, 16), 9);
        Assert.True(StructuralSimilarity.Measure(reference, opaque, 16, 16) < .9);
        // A buffer that is one pixel short, or a height that doesn't match the length (16×15×4 ≠
        // 1024), is rejected.
        Assert.Throws<ArgumentException>(() => StructuralSimilarity.Measure(reference, reference[..^4], 16, 16));
        Assert.Throws<ArgumentException>(() => StructuralSimilarity.Measure(reference, reference, 16, 15));
    }
}
