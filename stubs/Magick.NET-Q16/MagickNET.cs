// Stands in for the Magick.NET-Q16-AnyCPU package, which no registry here serves: the setup,
// enums, geometry, colours, profiles and read settings that WebPStudio.Core calls, each handed to
// Magick.NET-Q8-AnyCPU.
extern alias Q8;

namespace ImageMagick;

public static class MagickNET
{
    public static void SetEnvironmentVariable(string name, string value) => Q8::ImageMagick.MagickNET.SetEnvironmentVariable(name, value);
}

public static class ResourceLimits
{
    public static ulong Thread { set => Q8::ImageMagick.ResourceLimits.Thread = value; }
    public static ulong Memory { set => Q8::ImageMagick.ResourceLimits.Memory = value; }
    public static ulong ListLength { set => Q8::ImageMagick.ResourceLimits.ListLength = value; }
    public static ulong Disk { set => Q8::ImageMagick.ResourceLimits.Disk = value; }
}

/// <summary>Every error that the Q8 engine raises comes out as this type.</summary>
public class MagickException(string message, Exception inner) : Exception(message, inner)
{
    internal static T Run<T>(Func<T> action)
    {
        try { return action(); }
        catch (Q8::ImageMagick.MagickException exception) { throw new MagickException(exception.Message, exception); }
    }

    internal static void Run(Action action) => Run(() => { action(); return 0; });
}

/// <summary>Unknown stands for any format that the engine reports and this list does not name.</summary>
public enum MagickFormat { Unknown, Jpeg, Png, Png8, Png24, Png32, Png48, Png64, Bmp, Bmp2, Bmp3, Gif, Tiff, WebP, Avif, Heic, Rgba }

public enum AlphaOption { Remove }

public enum FilterType { Lanczos, Point }

public enum ColorType { TrueColor, TrueColorAlpha }

/// <summary>The spaces that a supported input decodes to, by the engine's names; Undefined stands for any other.</summary>
public enum ColorSpace { Undefined, sRGB, RGB, scRGB, Gray, LinearGray, CMYK, CMY, YCbCr, Lab, XYZ }

internal static class Names
{
    /// <summary>Both engines name their enum members alike, so a value crosses by its name.</summary>
    public static TTo Map<TTo>(Enum value, TTo fallback) where TTo : struct, Enum
        => Enum.TryParse<TTo>(value.ToString(), out var mapped) ? mapped : fallback;
}

public sealed class MagickGeometry
{
    private readonly uint _width, _height;
    public MagickGeometry(uint size) : this(size, size) { }
    public MagickGeometry(uint width, uint height) => (_width, _height) = (width, height);
    public bool Greater { get; set; }
    public bool IgnoreAspectRatio { get; set; }
    internal Q8::ImageMagick.MagickGeometry ToQ8() => new(_width, _height) { Greater = Greater, IgnoreAspectRatio = IgnoreAspectRatio };
}

public sealed class MagickColor
{
    internal MagickColor(Q8::ImageMagick.MagickColor value) => Value = value;
    internal Q8::ImageMagick.MagickColor Value { get; }
}

public static class MagickColors
{
    public static MagickColor White => new(Q8::ImageMagick.MagickColors.White);
}

public sealed class ColorProfile
{
    internal ColorProfile(Q8::ImageMagick.IColorProfile value) => Value = value;
    internal Q8::ImageMagick.IColorProfile Value { get; }
    public string? Description => Value.Description;
}

public static class ColorProfiles
{
    public static ColorProfile SRGB => new(Q8::ImageMagick.ColorProfiles.SRGB);
}

public sealed class MagickReadSettings
{
    public MagickFormat? Format { get; set; }
    internal Q8::ImageMagick.MagickReadSettings ToQ8() => new() { Format = Names.Map(Format ?? MagickFormat.Unknown, Q8::ImageMagick.MagickFormat.Unknown) };
}
