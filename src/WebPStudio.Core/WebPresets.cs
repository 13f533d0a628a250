namespace WebPStudio.Core;

public static class WebPresets
{
    /// <summary>
    /// The width that the converter caps the image at, and the preset's typical height at that
    /// width, which only the hint shows: the converter keeps the image's own aspect ratio. None has
    /// no limit.
    /// </summary>
    public static (int MaximumWidth, int TypicalHeight) Get(WebPreset preset) => preset switch
    {
        WebPreset.Hero => (1920, 1080),
        WebPreset.Product => (1200, 1200),
        WebPreset.Card => (800, 600),
        WebPreset.Thumbnail => (400, 400),
        _ => (0, 0)
    };
}
