using System.Globalization;

namespace WebPStudio.Core;

/// <summary>The extra widths that each image is also exported at.</summary>
public sealed record ResponsiveSettings(IReadOnlyList<int> Widths)
{
    /// <summary>Widths are plain digits separated by commas and spaces, such as "480, 768, 1280".</summary>
    public static ResponsiveSettings Parse(string text)
    {
        var widths = new List<int>();
        foreach (var part in text.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            widths.Add(int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var width) ? width : throw TextCatalog.Argument("Error.ResponsiveWidths"));
        }

        var settings = new ResponsiveSettings(widths);
        settings.Validate();
        return settings;
    }

    /// <summary>At least one width, each from 1 to 16383, WebP's limit.</summary>
    public void Validate()
    {
        if (Widths.Count == 0 || Widths.Any(width => width is < 1 or > ResizeSettings.MaximumSide))
        {
            throw TextCatalog.Argument("Error.ResponsiveWidths");
        }
    }
}
