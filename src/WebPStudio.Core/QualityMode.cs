namespace WebPStudio.Core;

/// <summary>How an image's quality is chosen.</summary>
public enum QualityMode
{
    /// <summary>
    /// Automatic, Manual and Lossless are the three ways quality is chosen.
    /// </summary>
    Automatic,
    Manual,
    Lossless
}
