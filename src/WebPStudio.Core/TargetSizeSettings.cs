namespace WebPStudio.Core;

/// <summary>A file-size budget in kilobytes, the lowest quality the search may use, and whether the image may shrink to fit.</summary>
public sealed record TargetSizeSettings(int Kilobytes, int MinimumQuality, bool AllowDimensionReduction)
{
    public long Bytes => Kilobytes * 1024L;

    /// <summary>
    /// The budget runs from 1 KB to the converter's input limit, and the minimum from 1 to 100. In
    /// Manual mode the search runs from the minimum up to the manual quality, so a minimum above
    /// that quality is refused too.
    /// </summary>
    public void Validate(QualityMode mode, int quality)
    {
        if (Kilobytes < 1 || Bytes > WebPConverter.MaxFileBytes)
        {
            throw TextCatalog.Argument("Error.TargetSize");
        }

        if (MinimumQuality is < 1 or > 100 || mode == QualityMode.Manual && MinimumQuality > quality)
        {
            throw TextCatalog.Argument("Error.MinimumQuality");
        }
    }
}
