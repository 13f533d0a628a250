namespace WebPStudio.Core;

/// <summary>An image preset.</summary>
public enum WebPreset
{
    /// <summary>No preset is selected.</summary>
    None,
    /// <summary>
    /// Named presets follow None, which means no preset.
    /// </summary>
    Hero,
    Product,
    Card,
    Thumbnail
}
