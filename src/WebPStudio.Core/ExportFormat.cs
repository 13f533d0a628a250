namespace WebPStudio.Core;

/// <summary>The format an exported file uses.</summary>
public enum ExportFormat
{
    /// <summary>
    /// ResponsiveMarkup uses WebP for the img srcset and fallback and AVIF for the optional source.
    /// </summary>
    WebP,
    Avif
}
