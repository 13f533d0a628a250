/*
 * Drives WebPConverter.Convert end to end on generated PNGs and checks the written files, the
 * reported quality, sizes and warnings, and the refusal of options that cannot work together.
 * Every conversion in a test writes to the same TempFolder output directory, so a later export
 * with the same name gets a numbered file name.
 */
using System.Text;
using WebPStudio.Core;

namespace WebPStudio.Tests;

public sealed class ConversionTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly WebPConverter _converter = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Without options it converts with ConversionOptions' defaults into the shared output folder,
    /// and it passes the token and the report callback to the converter unchanged.
    /// </summary>
    private ConversionResult Convert(string file, ConversionOptions? options = null, CancellationToken cancellation = default, Action<LocalizedMessage>? report = null)
        => _converter.Convert(file, options ?? new ConversionOptions(_folder.Output), cancellation, report);

    [Fact]
    public void AutomaticConversionWritesARealWebPThatInspectReads()
    {
        var result = Convert(_folder.Write("photo.png", TestImages.Photo(64, 48)));

        byte[] webp = File.ReadAllBytes(result.OutputPath);
        // A WebP file is a RIFF container: "RIFF" at offset 0, a 4-byte size, then "WEBP" at
        // offset 8.
        Assert.Equal("RIFF", Encoding.ASCII.GetString(webp, 0, 4));
        Assert.Equal("WEBP", Encoding.ASCII.GetString(webp, 8, 4));
        Assert.Equal(Path.Combine(_folder.Output, "photo.webp"), result.OutputPath);
        // With default settings the quality must be one of five steps, and the result must either
        // reach the similarity threshold or fall back to 82 with an AutoBalanced warning.
        Assert.Contains(result.Quality, new[] { 58, 68, 76, 82, 88 });
        Assert.True(result.Similarity >= WebPConverter.AutoSimilarityThreshold || result.Quality == 82 && result.Images[0].Warnings.Contains("AutoBalanced"));
        var info = _converter.Inspect(result.OutputPath);
        // Inspect reads the written file back. No resize was asked for, so the image keeps the
        // source's 64 x 48, and the byte count must match the file.
        Assert.Equal((64u, 48u, webp.LongLength), (info.Width, info.Height, info.Bytes));
    }

    [Fact]
    public void ManualUsesTheSliderQualityAndLosslessKeepsEveryPixel()
    {
        string file = _folder.Write("photo.png", TestImages.Photo(40, 30));

        var manual = Convert(file, new ConversionOptions(_folder.Output, QualityMode.Manual, 37));
        // Lossless ignores the 37 and reports quality 100. Its WebP becomes "photo (2).webp"
        // because the manual run already wrote photo.webp, and with ExportAvif the AVIF must also
        // decode to the source's exact pixels.
        var lossless = Convert(file, new ConversionOptions(_folder.Output, QualityMode.Lossless, 37, ExportAvif: true));

        Assert.Equal((37, false, (double?)null), (manual.Quality, manual.Lossless, manual.Similarity));
        Assert.Equal((100, true), (lossless.Quality, lossless.Lossless));
        Assert.Equal(Path.Combine(_folder.Output, "photo (2).webp"), lossless.OutputPath);
        Assert.All(lossless.Images, export => Assert.Equal(TestImages.Pixels(file), TestImages.Pixels(export.Path)));
    }

    [Fact]
    public void FewColoursAreKeptLosslessInAutomaticMode()
    {
        var result = Convert(_folder.Write("flat.png", TestImages.Png(60, 40, (x, y) => x < 30 ? (1, 0, 0, 1) : (0, 0, 1, 1))));
        // Wider than the 1280 px comparison copy, whose resampled edges blend into many more colours.
        var wide = Convert(_folder.Write("stripes.png", TestImages.Png(1400, 16, (x, y) => ((x + 2 * y) / 5 % 4) switch { 0 => (1, 0, 0, 1), 1 => (0, 1, 0, 1), 2 => (0, 0, 1, 1), _ => (1, 1, 1, 1) })));

        Assert.Equal((true, 100, (double?)1), (result.Lossless, result.Quality, result.Similarity));
        Assert.True(wide.Lossless);
    }

    [Fact]
    public void SizesFollowTheListCustomBoxAndPreset()
    {
        string file = _folder.Write("wide.png", TestImages.Photo(200, 100));

        var listed = Convert(file, new ConversionOptions(_folder.Output, QualityMode.Manual, MaxDimension: 80));
        var ratio = Convert(file, new ConversionOptions(_folder.Output, QualityMode.Manual, CustomResize: ResizeSettings.Parse("50", "50", true, false)));
        var exact = Convert(file, new ConversionOptions(_folder.Output, QualityMode.Manual, CustomResize: ResizeSettings.Parse("50", "50", false, false)));
        var preset = Convert(_folder.Write("banner.png", TestImages.Photo(1000, 20)), new ConversionOptions(_folder.Output, QualityMode.Manual, Preset: WebPreset.Card));

        // From 200 x 100, the 80 px limit gives 80 x 40. The 50 x 50 box with the ratio kept
        // scales by min(50/200, 50/100) = 0.25, giving 50 x 25. Without the ratio the size is
        // min(50, 200) x min(50, 100) = 50 x 50. The Card preset caps 1000 x 20 at 800 wide, so 20
        // x 0.8 = 16.
        Assert.Equal((80u, 40u), (listed.Width, listed.Height));
        Assert.Equal((50u, 25u), (ratio.Width, ratio.Height));
        Assert.Equal((50u, 50u), (exact.Width, exact.Height));
        Assert.Equal(((uint)WebPresets.Get(WebPreset.Card).MaximumWidth, 16u), (preset.Width, preset.Height));
    }

    [Fact]
    public void OptionsThatCannotWorkTogetherAreRefused()
    {
        string file = _folder.Write("photo.png", TestImages.Photo(20, 20));
        var options = new ConversionOptions(_folder.Output);

        // In turn: a size limit together with a custom box, quality 0, a limit one past the 16,383
        // px maximum, a blank output folder, and a minimum quality of 50 above the manual quality
        // of 40. None of them may create the output folder.
        TestImages.AssertRefused("Error.ResizeConflict", () => Convert(file, options with { MaxDimension = 800, CustomResize = new ResizeSettings(10, 10, true, false) }));
        TestImages.AssertRefused("Error.Quality", () => Convert(file, options with { Quality = 0 }));
        TestImages.AssertRefused("Error.MaxDimension", () => Convert(file, options with { MaxDimension = 16_384 }));
        TestImages.AssertRefused("Error.OutputDirectory", () => Convert(file, options with { OutputDirectory = " " }));
        TestImages.AssertRefused("Error.MinimumQuality", () => Convert(file, options with { Mode = QualityMode.Manual, Quality = 40, TargetSize = new TargetSizeSettings(10, 50, false) }));
        Assert.False(Directory.Exists(_folder.Output));
    }

    [Fact]
    public void ATargetSizeIsMetByQualityThenByResizingOrWarnedAbout()
    {
        string file = _folder.Write("photo.png", TestImages.Photo(160, 120, noise: .6));

        // A noisy 160 x 120 photo is tried against three budgets. At 8 KB (8192 bytes) with
        // minimum quality 10 it must fit by quality alone. At 4 KB with minimum 90 it must fit by
        // shrinking at quality 90 when shrinking is allowed. Otherwise it must keep its size and
        // report TargetNotMet.
        var met = Convert(file, new ConversionOptions(_folder.Output, TargetSize: new TargetSizeSettings(8, 10, false)));
        var resized = Convert(file, new ConversionOptions(_folder.Output, TargetSize: new TargetSizeSettings(4, 90, true)));
        var missed = Convert(file, new ConversionOptions(_folder.Output, TargetSize: new TargetSizeSettings(4, 90, false)));

        Assert.True(met.Images[0] is { TargetMet: true, Bytes: <= 8192, Width: 160 } && met.Quality is > 10 and <= 90);
        Assert.True(resized.Images[0] is { TargetMet: true, Bytes: <= 4096, Width: < 160, Quality: 90 });
        Assert.Contains("BudgetResized", resized.Images[0].Warnings);
        Assert.True(missed.Images[0] is { TargetMet: false, Quality: 90, Width: 160 });
        Assert.Contains("TargetNotMet", missed.Images[0].Warnings);
    }

    [Fact]
    public void ResponsiveWidthsWriteNarrowerFilesAndTheirSnippet()
    {
        // "40, 80 80,500" parses to 40, 80, 80 and 500. Against a 120 px source only the full
        // size, 80w and 40w are expected, largest first, so 500, being wider than the source, and
        // the repeated 80 add no file. The heights keep the 2:1 ratio.
        var result = Convert(_folder.Write("hero image.png", TestImages.Photo(120, 60)),
            new ConversionOptions(_folder.Output, QualityMode.Manual, Responsive: ResponsiveSettings.Parse("40, 80 80,500")));

        Assert.Equal(["hero image.webp", "hero image-80w.webp", "hero image-40w.webp"], result.Images.Select(i => Path.GetFileName(i.Path)));
        Assert.Equal([60u, 40u, 20u], result.Images.Select(i => i.Height));
        Assert.Equal(Path.Combine(_folder.Output, "hero image-responsive.html"), result.SnippetPath);
        string html = File.ReadAllText(result.SnippetPath!);
        // The srcset lists widths in ascending order with the space in the file name
        // percent-encoded, and without ExportAvif there is no AVIF source.
        Assert.Contains("srcset=\"hero%20image-40w.webp 40w, hero%20image-80w.webp 80w, hero%20image.webp 120w\"", html);
        Assert.Contains("<img src=\"hero%20image.webp\"", html);
        Assert.Contains("width=\"120\" height=\"60\"", html);
        Assert.DoesNotContain("image/avif", html);
    }

    [Fact]
    public void AvifIsExportedBesideEachWebP()
    {
        var result = Convert(_folder.Write("photo.png", TestImages.Photo(48, 32)), new ConversionOptions(_folder.Output, QualityMode.Manual, ExportAvif: true, Responsive: new ResponsiveSettings([24])));

        // Each size gives a WebP and then an AVIF, full size first. An AVIF file has "ftyp" at
        // offset 4 followed by the brand "avif".
        Assert.Equal(["WebP", "AVIF", "WebP", "AVIF"], result.Images.Select(i => i.FormatName));
        byte[] avif = File.ReadAllBytes(result.Images[1].Path);
        Assert.Equal("ftypavif", Encoding.ASCII.GetString(avif, 4, 8));
        Assert.Equal(".avif", Path.GetExtension(result.Images[1].Path));
        Assert.Contains("<source type=\"image/avif\" srcset=\"photo-24w.avif 24w, photo.avif 48w\"", File.ReadAllText(result.SnippetPath!));
    }

    [Fact]
    public void ComparePreviewsFitIn1400PixelsForTheSourceAndEachExport()
    {
        string file = _folder.Write("long.png", TestImages.Photo(1500, 12));
        var result = Convert(file, new ConversionOptions(_folder.Output, QualityMode.Manual, ExportAvif: true));

        var previews = new[] { file }.Concat(result.Images.Select(i => i.Path)).Select(path => TestImages.PngSize(_converter.CreatePreview(path))).ToArray();

        Assert.Equal(3, previews.Length);
        // The source, the WebP and the AVIF all preview at 1400 x 11, since 12 x 1400 / 1500 =
        // 11.2, which comes out as 11.
        Assert.All(previews, size => Assert.Equal((1400, 11), size));
    }

    [Fact]
    public void FlatteningTransparencyLeavesNoAlpha()
    {
        // The left half is fully transparent and the right half half opaque, so flattening must
        // leave no transparency in the output.
        string file = _folder.Write("alpha.png", TestImages.Png(40, 40, (x, y) => (0, .5, 0, x < 20 ? 0 : .5), alpha: true));

        var kept = Convert(file, new ConversionOptions(_folder.Output, QualityMode.Manual));
        var flattened = Convert(file, new ConversionOptions(_folder.Output, QualityMode.Manual, PreserveTransparency: false));

        Assert.True(_converter.Inspect(kept.OutputPath).Analysis!.HasTransparency);
        Assert.False(_converter.Inspect(flattened.OutputPath).Analysis!.HasTransparency);
    }

    [Fact]
    public void AnOutputLargerThanItsInputIsWarnedAbout()
    {
        // A one-pixel checkerboard at quality 100 must come out larger than its PNG, which gives a
        // negative saving.
        var result = Convert(_folder.Write("checks.png", TestImages.Png(32, 32, (x, y) => ((x + y) % 2, 0, 0, 1))), new ConversionOptions(_folder.Output, QualityMode.Manual, 100));

        Assert.True(result.OutputBytes > result.InputBytes);
        Assert.Contains("OutputLarger", result.Images[0].Warnings);
        Assert.True(result.SavingsPercent < 0);
    }

    [Fact]
    public void AStoppedConversionLeavesNoFiles()
    {
        string file = _folder.Write("photo.png", TestImages.Photo(60, 40));
        using var cancellation = new CancellationTokenSource();
        int variants = 0;

        // The callback cancels on the second ExportingVariant message. The expected exception and
        // the empty output folder show that no file from the variant exported earlier stays
        // behind.
        Assert.ThrowsAny<OperationCanceledException>(() => Convert(file, new ConversionOptions(_folder.Output, QualityMode.Manual, Responsive: new ResponsiveSettings([30])), cancellation.Token,
            message => { if (message.Key == "ExportingVariant" && ++variants == 2) cancellation.Cancel(); }));

        Assert.Equal(2, variants);
        Assert.Empty(Directory.GetFiles(_folder.Output));
    }
}
