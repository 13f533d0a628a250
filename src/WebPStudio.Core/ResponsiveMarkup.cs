/*
 * Builds an HTML picture snippet: AVIF files form an optional source srcset, WebP files form the
 * img srcset, and the widest WebP file gives the img's src, width and height.
 */
namespace WebPStudio.Core;

public static class ResponsiveMarkup
{
    public static string Create(IReadOnlyList<ExportedImage> images)
    {
        // The fallback is the widest WebP image.
        var webpImages = images.Where(i => i.Format == ExportFormat.WebP)
            .OrderBy(i => i.Width).ToArray();
        // Needs at least one WebP image; with none, this index throws.
        var fallback = webpImages[^1];

        // Where files share a width, only the smallest is listed, so 800w files of 40000 and 35000
        // bytes list just the latter.
        var webpSource = webpImages.GroupBy(i => i.Width).Select(g => g.MinBy(i => i.Bytes))
            .OrderBy(i => i.Width).Select(i => $"{EncodedFileName(i)} {i.Width}w");

        return """
               <!-- Adjust sizes to the image's actual CSS layout; supply meaningful alt text. -->
               <picture>

               """ +
               (AvifSourceSet(images) is not { Length: > 0 } avifSourceSet
                   ? ""
                   : $"  <source type=\"image/avif\" srcset=\"{avifSourceSet}\" sizes=\"100vw\">\n") +
               $"  <img src=\"{EncodedFileName(fallback)}\" srcset=\"{string.Join(", ", webpSource)}\" sizes=\"100vw\"\n" +
               $"       width=\"{fallback.Width}\" height=\"{fallback.Height}\" alt=\"\" decoding=\"async\">\n</picture>\n";
    }

    /// <summary>
    /// Empty when there are no AVIF images, so Create leaves out the source line.
    /// </summary>
    static string AvifSourceSet(IReadOnlyList<ExportedImage> images) {
        return string.Join(", ",
            images.Where(i => i.Format == ExportFormat.Avif).GroupBy(i => i.Width)
                .Select(g => g.MinBy(i => i.Bytes)).OrderBy(i => i.Width)
                .Select(i => $"{EncodedFileName(i)} {i.Width}w"));
    }

    /// <summary>
    /// Percent-escapes and then HTML-encodes the bare file name, so 'my photo.webp' becomes
    /// 'my%20photo.webp'.
    /// </summary>
    internal static string EncodedFileName(ExportedImage image)
        => System.Net.WebUtility.HtmlEncode(Uri.EscapeDataString(Path.GetFileName(image.Path)));
}
