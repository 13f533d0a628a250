/*
 * Converts one raster file into WebP and, optionally, AVIF files, and also makes PNG previews and
 * summaries of input files. Every entry point opens the file through the same checks on extension,
 * size, frame count and pixel count, then turns the image upright and passes it through colour
 * normalisation before resizing or encoding. Convert resizes once, then encodes a clone for each
 * output width and format, picking quality by a fixed setting, by a similarity search or by a byte
 * budget. Each result is written through a temporary file and an exclusive rename, and every file
 * already written is deleted if a later step fails or is cancelled.
 */
using ImageMagick;
using System.Buffers.Binary;
namespace WebPStudio.Core;
public sealed class WebPConverter
{
    public static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif", ".webp"];
    /// <summary>
    /// The input file limit is 256 MiB; empty files are also rejected by OpenValidated.
    /// </summary>
    public const long MaxFileBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Compared with the width times height that ReadImage gets from a header-only ping, so a 10000
    /// by 10000 image (100 million pixels) is refused before its pixels are decoded.
    /// </summary>
    public const long MaxPixels = 64_000_000;
    public const double AutoSimilarityThreshold = .96;
    private static readonly int[] AutoQualities = [58, 68, 76, 82, 88];
    /// <summary>
    /// Runs once before first use of the type; if policy.xml is absent from the application
    /// directory, the exception surfaces as a TypeInitializationException and the class cannot be
    /// used in that process.
    /// </summary>
    static WebPConverter()
    {
        string directory = AppContext.BaseDirectory;
        if (!File.Exists(Path.Combine(directory, "policy.xml"))) throw new InvalidOperationException("The bundled image security policy is missing.");
        MagickNET.SetEnvironmentVariable("MAGICK_CONFIGURE_PATH", directory);
        // Caps Magick.NET at 2 threads, 512 MiB of memory, 16 images in a list and zero disk.
        ResourceLimits.Thread = 2; ResourceLimits.Memory = 512UL * 1024 * 1024; ResourceLimits.ListLength = 16; ResourceLimits.Disk = 0;
    }
    public static bool Supports(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    public byte[] CreatePreview(string path, CancellationToken cancellation = default)
    {
        // Passing true to OpenValidated lets previews open .avif files, which Supports alone
        // refuses.
        cancellation.ThrowIfCancellationRequested(); using var input = OpenValidated(path, true); using var source = ReadImage(input, path); cancellation.ThrowIfCancellationRequested();
        var analysis = SourceAnalysis.Read(input, source); source.AutoOrient(); ColorProcessing.Normalize(source, analysis, cancellation); ResizeDown(source, 1400); source.Depth = 8; source.Strip();
        cancellation.ThrowIfCancellationRequested(); return source.ToByteArray(MagickFormat.Png);
    }
    public ImageInfo Inspect(string path, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested(); using var input = OpenValidated(path); using var source = ReadImage(input, path);
        // Width and height are taken after AutoOrient but before any resize, so a rotated photo
        // reports its upright full-size dimensions.
        var analysis = SourceAnalysis.Read(input, source); source.AutoOrient(); uint width = source.Width, height = source.Height;
        ColorProcessing.Normalize(source, analysis, cancellation);
        ResizeDown(source, 96); source.Depth = 8; source.Strip(); var preview = source.ToByteArray(MagickFormat.Png);
        cancellation.ThrowIfCancellationRequested();
        return new ImageInfo(Path.GetFullPath(path), input.Length, width, height, preview, analysis);
    }
    public ConversionResult Convert(string path, ConversionOptions options, CancellationToken cancellation = default, Action<LocalizedMessage>? report = null)
    {
        Validate(options); cancellation.ThrowIfCancellationRequested();
        // AutoOrient runs before Normalize and before any resize, so every later width refers to
        // the upright image.
        using var input = OpenValidated(path); using var source = ReadImage(input, path); var sourceAnalysis = SourceAnalysis.Read(input, source); long original = input.Length; source.AutoOrient();
        // Normalize returns a fresh analysis, and its ToneMapped flag drives the HdrMapped warning
        // below.
        sourceAnalysis = ColorProcessing.Normalize(source, sourceAnalysis, cancellation);
        if (options.Preset != WebPreset.None) ResizeWidth(source, WebPresets.Get(options.Preset).MaximumWidth);
        else if (options.CustomResize is { } resize)
        {
            var (width, height) = resize.Calculate(source.Width, source.Height);
            source.FilterType = FilterType.Lanczos;
            source.Resize(new MagickGeometry(width, height) { IgnoreAspectRatio = true });
        }
        else ResizeDown(source, options.MaxDimension);
        if (source.Width > ResizeSettings.MaximumSide || source.Height > ResizeSettings.MaximumSide) throw TextCatalog.InvalidData("Error.WebPDimension");
        // Without preserved transparency, alpha is flattened onto white before encoding.
        if (!options.PreserveTransparency) { source.BackgroundColor = MagickColors.White; source.Alpha(AlphaOption.Remove); }
        source.Depth = 8; source.Strip();
        var exported = new List<ExportedImage>(); var createdFiles = new List<string>(); string? snippetPath = null;
        // The full width comes first, followed by smaller responsive widths, with duplicates
        // removed and in descending order; for a 2000 pixel source with requested widths 800,
        // 2400, 1200 and 800, the list is 2000, 1200, 800.
        int[] widths = [(int)source.Width, .. (options.Responsive?.Widths ?? []).Where(w => w < source.Width).Distinct().OrderDescending()];
        ExportFormat[] formats = options.ExportAvif ? [ExportFormat.WebP, ExportFormat.Avif] : [ExportFormat.WebP];
        try
        {
            foreach (int imageWidth in widths) foreach (var format in formats)
            {
            cancellation.ThrowIfCancellationRequested();
            // Each variant works on its own clone, because EncodeTarget may shrink the image it is
            // given and must not affect later variants.
            using var image = source.Clone(); ResizeWidth(image, imageWidth);
            report?.Invoke(TextCatalog.Message("ExportingVariant", format == ExportFormat.Avif ? "AVIF" : "WebP", imageWidth));
            cancellation.ThrowIfCancellationRequested();
            var encoded = options.TargetSize is { } target ? EncodeTarget(image, format, options, target, cancellation, report) : EncodeQuality(image, format, options, cancellation, report);
            // A byte budget can shrink two widths to the same size; the later duplicate is then
            // dropped after it has been encoded.
            if (exported.Any(i => i.Format == format && i.Width == image.Width && i.Height == image.Height)) continue;
            var warnings = new List<string>();
            if (encoded.TargetMet == false) warnings.Add("TargetNotMet");
            if (options.Mode == QualityMode.Automatic && encoded.Similarity is < AutoSimilarityThreshold) warnings.Add("AutoBalanced");
            if (encoded.Bytes.Length > original) warnings.Add("OutputLarger");
            // BudgetResized can only occur here because EncodeTarget shrank the clone below the
            // width that was requested.
            if (image.Width < imageWidth) warnings.Add("BudgetResized");
            if (sourceAnalysis.ToneMapped) warnings.Add("HdrMapped");
            cancellation.ThrowIfCancellationRequested();
            // The tag uses the width that was actually encoded, so a 1200 pixel variant that was
            // shrunk to 1000 is named with -1000w.
            string extension = format == ExportFormat.Avif ? "avif" : "webp", tag = imageWidth == source.Width ? "" : $"-{image.Width}w";
            string file = WriteUnique(path, options.OutputDirectory, encoded.Bytes, cancellation, extension, tag);
            createdFiles.Add(file); exported.Add(new ExportedImage(file, format, encoded.Bytes.Length, image.Width, image.Height, encoded.Quality, encoded.Lossless, encoded.Similarity, encoded.TargetMet, warnings));
            }
            if (options.Responsive is not null) { snippetPath = WriteUnique(path, options.OutputDirectory, System.Text.Encoding.UTF8.GetBytes(ResponsiveMarkup.Create(exported)), cancellation, "html", "-responsive"); createdFiles.Add(snippetPath); }
            cancellation.ThrowIfCancellationRequested();
            // The first pass, full-width WebP, starts with an empty list, so it is never skipped
            // and exported[0] is always that variant.
            var preferred = exported[0];
            return new ConversionResult(preferred.Path, original, preferred.Bytes, preferred.Width, preferred.Height, preferred.Quality, preferred.Lossless, preferred.Similarity, exported.AsReadOnly(), snippetPath, sourceAnalysis);
        }
        catch
        {
            // Removes files from this call only, including the HTML snippet, and ignores delete
            // failures so that the original exception is rethrown.
            foreach (string file in createdFiles) try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
    private static void Validate(ConversionOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.OutputDirectory)) throw TextCatalog.Argument("Error.OutputDirectory");
        // The normalised path is not used here; the call only makes any exception it raises happen
        // before the input is read.
        SafePaths.Normalize(options.OutputDirectory);
        if (!Enum.IsDefined(options.Mode) || !Enum.IsDefined(options.Preset)) throw TextCatalog.Argument("Error.QualityMode");
        if (options.Quality is < 1 or > 100) throw TextCatalog.Argument("Error.Quality");
        // Zero is accepted and means no size limit.
        if (options.MaxDimension is < 0 or > ResizeSettings.MaximumSide) throw TextCatalog.Argument("Error.MaxDimension");
        if (options.Preset == WebPreset.None)
        {
            options.CustomResize?.Validate();
            // A custom resize together with a maximum dimension is rejected only when no preset is
            // chosen, because a preset ignores both.
            if (options.MaxDimension > 0 && options.CustomResize is not null) throw TextCatalog.Argument("Error.ResizeConflict");
        }
        options.TargetSize?.Validate(options.Mode, options.Quality); options.Responsive?.Validate();
    }
    private static Encoded EncodeQuality(IMagickImage<ushort> source, ExportFormat format, ConversionOptions options, CancellationToken cancellation, Action<LocalizedMessage>? report)
    {
        bool lossless = options.Mode == QualityMode.Lossless;
        // Lossless mode always encodes at quality 100, while Manual uses the requested quality;
        // neither mode measures similarity.
        if (options.Mode != QualityMode.Automatic) return new(EncodeFormat(source, format, lossless ? 100 : options.Quality, lossless), lossless ? 100 : options.Quality, lossless, null);
        using var comparison = source.Clone(); ResizeDown(comparison, 1280); comparison.Depth = 8;
        // The reference is at most 1280 pixels on its longest side, and every decoded trial is
        // reduced the same way so both byte arrays have the same dimensions.
        byte[] reference = comparison.ToByteArray(MagickFormat.Rgba);
        Encoded? best = null; Encoded? balanced = null;
        // Qualities are tried from lowest to highest, and the loop stops at the first one whose
        // similarity reaches the threshold, which keeps the smallest acceptable file.
        foreach (var quality in AutoQualities)
        {
            cancellation.ThrowIfCancellationRequested();
            report?.Invoke(TextCatalog.Message("CheckingQuality", quality));
            var bytes = EncodeFormat(source, format, quality, false);
            cancellation.ThrowIfCancellationRequested();
            using var decoded = new MagickImage(bytes, new MagickReadSettings { Format = format == ExportFormat.Avif ? MagickFormat.Avif : MagickFormat.WebP }); ResizeDown(decoded, 1280); decoded.Depth = 8;
            double similarity = StructuralSimilarity.Measure(reference, decoded.ToByteArray(MagickFormat.Rgba), (int)comparison.Width, (int)comparison.Height);
            best = new(bytes, quality, false, similarity);
            // Keeps the quality-82 attempt as a fallback.
            if (quality == 82) balanced = best;
            if (similarity >= AutoSimilarityThreshold) break;
        }
        // This is reached only when every quality missed the threshold; the 82 result replaces the
        // last one (88), so the output carries the AutoBalanced warning instead of the largest
        // lossy encode.
        if (best?.Similarity is < AutoSimilarityThreshold && balanced is not null) best = balanced;
        // Images with at most 512 distinct RGBA values also get a lossless attempt. They are counted
        // on a copy reduced by point sampling, which makes no new colours, unlike the Lanczos
        // reference. The attempt is kept only if it is no larger, and it is recorded with similarity 1.
        using var sample = source.Clone(); ResizeDown(sample, 1280, FilterType.Point);
        if (HasFewColors(sample.ToByteArray(MagickFormat.Rgba)))
        {
            cancellation.ThrowIfCancellationRequested();
            report?.Invoke(TextCatalog.Message("CheckingLossless"));
            var losslessBytes = EncodeFormat(source, format, 100, true);
            // Ties go to the lossless file; similarity 1 means no AutoBalanced warning can follow.
            if (losslessBytes.Length <= best!.Bytes.Length) best = new(losslessBytes, 100, true, 1);
        }
        return best!;
    }
    private static Encoded EncodeTarget(IMagickImage<ushort> source, ExportFormat format, ConversionOptions options, TargetSizeSettings target, CancellationToken cancellation, Action<LocalizedMessage>? report)
    {
        // Each pass encodes at the minimum quality; if that fits, a binary search looks for the
        // highest quality that still fits, and if it does not fit, the image is shrunk and the
        // pass repeats.
        for (int attempt = 0; ; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            bool lossless = options.Mode == QualityMode.Lossless;
            int minimumQuality = lossless ? 100 : target.MinimumQuality;
            // Lossless has minimum and ceiling both at 100, so no search runs and every search
            // candidate is lossy; Automatic searches up to at least 90.
            int qualityCeiling = lossless ? 100 : options.Mode == QualityMode.Manual ? options.Quality : Math.Max(90, minimumQuality);
            var floor = new Encoded(EncodeFormat(source, format, minimumQuality, lossless), minimumQuality, lossless, null);
            Encoded? best = floor.Bytes.Length <= target.Bytes ? floor : null;
            if (best is not null && qualityCeiling > minimumQuality)
            {
                int low = minimumQuality + 1, high = qualityCeiling;
                while (low <= high)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // With a minimum of 40 and a ceiling of 90, the first trial is 65; if it fits,
                    // the next is 78, otherwise 52; it ends on the highest fitting quality.
                    int quality = low + (high - low) / 2;
                    report?.Invoke(TextCatalog.Message("CheckingQuality", quality));
                    var candidate = new Encoded(EncodeFormat(source, format, quality, false), quality, false, null);
                    if (candidate.Bytes.Length <= target.Bytes) { best = candidate; low = quality + 1; }
                    else high = quality - 1;
                }
            }
            if (best is not null) return best with { TargetMet = true };
            // Returns the minimum-quality encode of the current, possibly reduced, size when
            // shrinking is off, after 12 reductions, or once the longest side is 64 or less.
            if (!target.AllowDimensionReduction || attempt >= 12 || Math.Max(source.Width, source.Height) <= 64) return floor with { TargetMet = false };
            // File size grows roughly with area, so the side scales by the square root of the
            // ratio; a 100 KB target with a 400 KB floor gives 0.46, clamped to 0.5, and a 3000
            // pixel side becomes 1500.
            double scale = Math.Clamp(Math.Sqrt(target.Bytes / (double)floor.Bytes.Length) * .92, .5, .85);
            int next = Math.Max(64, (int)Math.Floor(Math.Max(source.Width, source.Height) * scale));
            ResizeDown(source, next);
        }
    }
    private static byte[] EncodeFormat(IMagickImage<ushort> source, ExportFormat format, int quality, bool lossless)
    {
        if (format == ExportFormat.WebP) return EncodeWebP(source, quality, lossless);
        // AVIF quality is capped at 99 unless lossless, which always uses 100.
        using var image = source.Clone(); image.Depth = 8; image.Quality = (uint)(lossless ? 100 : Math.Min(quality, 99));
        image.Settings.SetDefine(MagickFormat.Heic, "speed", 6);
        // Lossless uses full 4:4:4 chroma, the identity matrix (0) and full range (the fourth cicp
        // field), so every 8-bit value comes back unchanged; lossy uses BT.709 (1).
        image.Settings.SetDefine(MagickFormat.Heic, "chroma", lossless ? "444" : "420");
        image.Settings.SetDefine(MagickFormat.Heic, "cicp", lossless ? "1/13/0/1" : "1/13/1");
        return image.ToByteArray(MagickFormat.Avif);
    }
    private static void ResizeWidth(IMagickImage<ushort> source, int width)
    {
        // Only shrinks; widths below 1 or at least the current width leave the image as it is.
        if (width < 1 || source.Width <= width) return;
        source.FilterType = FilterType.Lanczos;
        // The height keeps the aspect ratio and is at least 1; 3000 by 2000 resized to width 1200
        // gives 1200 by 800.
        uint height = Math.Max(1U, (uint)Math.Round(source.Height * (double)width / source.Width));
        source.Resize(new MagickGeometry((uint)width, height) { IgnoreAspectRatio = true });
    }
    private static FileStream OpenValidated(string path, bool allowAvif = false)
    {
        path = SafePaths.Normalize(path);
        if (!Supports(path) && (!allowAvif || !Path.GetExtension(path).Equals(".avif", StringComparison.OrdinalIgnoreCase))) throw TextCatalog.InvalidData("Error.Format");
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The stream is disposed before throwing, so a rejected file is not left open.
        if (stream.Length is <= 0 or > MaxFileBytes) { stream.Dispose(); throw TextCatalog.InvalidData("Error.FileSize"); }
        return stream;
    }
    private static MagickImage ReadImage(Stream stream, string path)
    {
        if (Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)) RejectAnimatedPng(stream);
        // The decoder is forced from the extension instead of being detected from content.
        var settings = new MagickReadSettings { Format = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => MagickFormat.Jpeg,
            ".png" => MagickFormat.Png,
            ".bmp" => MagickFormat.Bmp,
            ".tif" or ".tiff" => MagickFormat.Tiff,
            ".gif" => MagickFormat.Gif,
            ".webp" => MagickFormat.WebP,
            ".avif" => MagickFormat.Avif,
            _ => throw TextCatalog.InvalidData("Error.Format")
        } };
        using var collection = new MagickImageCollection();
        // Ping reads headers only, so the frame count and pixel count are checked before the
        // pixels are decoded; more than one frame, as in an animated GIF or multipage TIFF, is
        // rejected.
        collection.Ping(stream, settings);
        if (collection.Count != 1) throw TextCatalog.InvalidData("Error.Animation");
        var pinged = collection[0];
        // The product is computed as long so large dimensions cannot overflow.
        if ((long)pinged.Width * pinged.Height > MaxPixels || pinged.Width == 0 || pinged.Height == 0) throw TextCatalog.InvalidData("Error.Pixels");
        if (pinged.Format is not (MagickFormat.Jpeg or MagickFormat.Png or MagickFormat.Png24 or MagickFormat.Png32 or MagickFormat.Png48 or MagickFormat.Png64 or MagickFormat.Png8 or MagickFormat.Bmp or MagickFormat.Bmp2 or MagickFormat.Bmp3 or MagickFormat.Gif or MagickFormat.Tiff or MagickFormat.WebP or MagickFormat.Avif)) throw TextCatalog.InvalidData("Error.Raster");
        // The ping consumed the stream, so it is rewound before the full read.
        stream.Position = 0;
        return new MagickImage(stream, settings);
    }
    private static void RejectAnimatedPng(Stream stream)
    {
        Span<byte> header = stackalloc byte[8];
        try
        {
            // A file whose first eight bytes differ from the fixed header is passed on unchanged
            // to the decoder.
            if (stream.Read(header) != 8 || !header.SequenceEqual((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])) return;
            // Each step needs at least 12 bytes left: 8 for length and type, and 4 for the CRC.
            while (stream.Position <= stream.Length - 12)
            {
                stream.ReadExactly(header);
                uint length = BinaryPrimitives.ReadUInt32BigEndian(header[..4]);
                // An acTL chunk before the first image data marks the PNG as animated.
                if (header[4..].SequenceEqual("acTL"u8)) throw TextCatalog.InvalidData("Error.Apng");
                if (header[4..].SequenceEqual("IDAT"u8) || header[4..].SequenceEqual("IEND"u8)) break;
                // A declared length that runs past the end stops the scan without error and leaves
                // the decoder to deal with the file.
                if (length > stream.Length - stream.Position - 4) break;
                // Skips the chunk data and its 4-byte CRC.
                stream.Seek(length + 4, SeekOrigin.Current);
            }
        }
        finally { stream.Position = 0; }
    }
    private static void ResizeDown(IMagickImage<ushort> image, int maximum, FilterType filter = FilterType.Lanczos)
    {
        if (maximum > 0 && Math.Max(image.Width, image.Height) > maximum)
        {
            image.FilterType = filter;
            // Greater makes the geometry shrink only, keeping aspect; 4000 by 3000 with a maximum
            // of 1400 gives 1400 by 1050.
            image.Resize(new MagickGeometry((uint)maximum) { Greater = true });
        }
    }
    private static byte[] EncodeWebP(IMagickImage<ushort> source, int quality, bool lossless)
    {
        using var image = source.Clone(); image.Quality = (uint)quality;
        image.Settings.SetDefine(MagickFormat.WebP, "lossless", lossless);
        image.Settings.SetDefine(MagickFormat.WebP, "method", 4);
        image.Settings.SetDefine(MagickFormat.WebP, "alpha-quality", 100);
        // Exact keeps the colour values under fully transparent pixels in lossless output, which
        // lossy output may change.
        image.Settings.SetDefine(MagickFormat.WebP, "exact", lossless);
        image.Settings.SetDefine(MagickFormat.WebP, "use-sharp-yuv", true);
        return image.ToByteArray(MagickFormat.WebP);
    }
    private static bool HasFewColors(byte[] rgba)
    {
        var colors = new HashSet<uint>();
        // Each pixel's four bytes are read as one uint key; the scan stops at the 513th distinct
        // value, so large images with many colours exit early.
        for (int i = 0; i < rgba.Length; i += 4) { colors.Add(BitConverter.ToUInt32(rgba, i)); if (colors.Count > 512) return false; }
        return true;
    }
    private static string WriteUnique(string source, string outputDirectory, byte[] bytes, CancellationToken cancellation, string extension = "webp", string tag = "")
    {
        string destination = SafePaths.Normalize(outputDirectory); Directory.CreateDirectory(destination);
        string baseName = Path.GetFileNameWithoutExtension(source);
        // The base name is cut to 150 characters before the tag is appended.
        if (baseName.Length > 150) baseName = baseName[..150];
        baseName += tag;
        // The bytes are written to a temporary file in the same directory first, so a final name
        // only ever appears with complete content.
        string temporary = Path.Combine(destination, $".webp-{Guid.NewGuid():N}.tmp");
        try
        {
            // Flush(true) pushes the data to disk before the rename makes the file visible.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes); output.Flush(true); }
            for (int suffix = 1; suffix < 100000; suffix++)
            {
                cancellation.ThrowIfCancellationRequested();
                // Names run name.webp, name (2).webp, name (3).webp and so on, up to 99999.
                string name = suffix == 1 ? $"{baseName}.{extension}" : $"{baseName} ({suffix}).{extension}";
                string candidate = Path.Combine(destination, name);
                try { File.Move(temporary, candidate, false); return candidate; }
                // Use exclusive moves so a file another process creates after an Exists check is never replaced.
                catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate)) { }
            }
            throw TextCatalog.IO("Error.Collisions");
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// TargetMet stays null when no byte budget applied, and Similarity is null outside Automatic
    /// mode.
    /// </summary>
    private sealed record Encoded(byte[] Bytes, int Quality, bool Lossless, double? Similarity, bool? TargetMet = null);
}
