/*
 * Immutable records carry conversion settings, facts about an input image and the outcome of a
 * conversion, with a culture-aware byte-size formatter. ConversionResult reads its exports through
 * Images, which builds a single WebP entry from the result's own fields when Exports is null, so
 * totals and warning checks work either way.
 */
namespace WebPStudio.Core;

public sealed record ConversionOptions(
    string OutputDirectory,
    QualityMode Mode = QualityMode.Automatic,
    int Quality = 82,
    int MaxDimension = 0,
    bool PreserveTransparency = true,
    ResizeSettings? CustomResize = null,
    TargetSizeSettings? TargetSize = null,
    ResponsiveSettings? Responsive = null,
    bool ExportAvif = false,
    WebPreset Preset = WebPreset.None);

public sealed record ImageInfo(string Path, long Bytes, uint Width, uint Height, byte[] Thumbnail, ImageAnalysis? Analysis = null);

public sealed record ConversionResult(
    string OutputPath, long InputBytes, long OutputBytes, uint Width, uint Height,
    int Quality, bool Lossless, double? Similarity,
    IReadOnlyList<ExportedImage>? Exports = null, string? SnippetPath = null, ImageAnalysis? Analysis = null)
{
    /// <summary>
    /// A zero input size gives 0 instead of dividing by zero; output larger than input gives a
    /// negative value, e.g. 1000 in and 1250 out gives -25.
    /// </summary>
    public double SavingsPercent => InputBytes != 0 ? 100.0 * (InputBytes - OutputBytes) / InputBytes : 0;

    /// <summary>
    /// The fallback entry has empty warnings, so HasWarnings is false when Exports is null.
    /// </summary>
    public IReadOnlyList<ExportedImage> Images => Exports ?? [new ExportedImage(
        OutputPath, ExportFormat.WebP, OutputBytes, Width, Height, Quality, Lossless, Similarity)];

    public long TotalExportBytes => Images.Sum(i => i.Bytes);

    public bool HasWarnings => Images.Any(i => i.Warnings.Count > 0);
}

/// <summary>
/// One exported file. Warnings holds the text keys of the warnings that the export raised, and is
/// empty, never null, when it raised none.
/// </summary>
public sealed record ExportedImage(
    string Path, ExportFormat Format, long Bytes, uint Width, uint Height, int Quality, bool Lossless, double? Similarity,
    bool? TargetMet = null, IReadOnlyList<string>? Warnings = null)
{
    /// <summary>
    /// Replaces a null argument with an empty list.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Warnings ?? [];

    public string FormatName => Format == ExportFormat.Avif ? "AVIF" : "WebP";
}

public static class FileSize
{
    /// <summary>
    /// Units step by 1024, so 1536 bytes gives "1.5 KB".
    /// </summary>
    public static string Format(long bytes) => bytes switch
    {
        < 1024 => bytes.ToString(TextCatalog.Instance.Culture) + " B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", TextCatalog.Instance.Culture) + " KB",
        _ => (bytes / (1024.0 * 1024.0)).ToString("0.##", TextCatalog.Instance.Culture) + " MB"
    };
}
