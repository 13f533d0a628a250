using System.Globalization;

namespace WebPStudio.Core;

/// <summary>A custom size: a width x height box, as MainWindow's custom dimension fields give it.</summary>
public sealed record ResizeSettings(uint Width, uint Height, bool KeepAspectRatio, bool AllowUpscaling)
{
    /// <summary>The longest side that WebP can store.</summary>
    public const int MaximumSide = 16_383;

    /// <summary>
    /// Accepts plain digits only, as MainWindow's other number fields do; anything else raises
    /// Error.Dimensions.
    /// </summary>
    public static ResizeSettings Parse(string width, string height, bool keepAspectRatio, bool allowUpscaling)
    {
        if (!uint.TryParse(width.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var w)
            || !uint.TryParse(height.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var h))
        {
            throw TextCatalog.Argument("Error.Dimensions");
        }

        var settings = new ResizeSettings(w, h, keepAspectRatio, allowUpscaling);
        settings.Validate();
        return settings;
    }

    public void Validate()
    {
        if (Width is < 1 or > MaximumSide || Height is < 1 or > MaximumSide)
        {
            throw TextCatalog.Argument("Error.Dimensions");
        }
    }

    /// <summary>
    /// With KeepAspectRatio the source fits inside the box and keeps its ratio; without it the result
    /// is the box itself. Without AllowUpscaling no side grows past the source's. For example,
    /// 4000 x 3000 into 800 x 800 gives 800 x 600 with the ratio kept, and 800 x 800 without it.
    /// </summary>
    public (uint Width, uint Height) Calculate(uint sourceWidth, uint sourceHeight)
    {
        if (!KeepAspectRatio)
        {
            return AllowUpscaling ? (Width, Height) : (Math.Min(Width, sourceWidth), Math.Min(Height, sourceHeight));
        }

        double scale = Math.Min(Width / (double)sourceWidth, Height / (double)sourceHeight);
        if (!AllowUpscaling)
        {
            scale = Math.Min(scale, 1);
        }

        return (Math.Clamp((uint)Math.Round(sourceWidth * scale), 1, Width), Math.Clamp((uint)Math.Round(sourceHeight * scale), 1, Height));
    }
}
