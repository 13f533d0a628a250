/*
 * Holds what was learned about a source image and its cICP colour codes, and formats a localised
 * summary of it.
 */
namespace WebPStudio.Core;

public sealed record ImageAnalysis(uint BitDepth, bool HasTransparency, string ColorProfile, string DynamicRangeKey, bool ToneMapped = false, CicpInfo? Cicp = null)
{
    public string Description => TextCatalog.Get("AnalysisSummary", BitDepth, TextCatalog.Get(HasTransparency ? "AlphaYes" : "AlphaNo"), ColorProfile, TextCatalog.Get(DynamicRangeKey));
}

public sealed record CicpInfo(byte Primaries, byte Transfer, byte Matrix, byte FullRange)
{
    public bool IsHdr => Transfer is 16 or 18;
    /// <summary>
    /// Matrix must be 0, so only RGB-coded data passes.
    /// </summary>
    public bool Supported => Primaries is 1 or 9 or 12 && Transfer is 1 or (>= 13 and <= 16) or 18 && Matrix == 0 && FullRange <= 1;
}
