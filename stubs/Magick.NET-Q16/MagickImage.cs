// Stands in for the Magick.NET-Q16-AnyCPU package, which no registry here serves: the image,
// pixel and collection types that WebPStudio.Core calls. Pixels keep Q16's 16-bit quantum at this
// surface while Magick.NET-Q8-AnyCPU does the work: a value v crosses to Q8 as v / 257 rounded
// and comes back as v x 257. Properties that the Core only sets have no getter.
extern alias Q8;

namespace ImageMagick;

public interface IMagickImage<TQuantumType> : IDisposable where TQuantumType : struct
{
    uint Width { get; }
    uint Height { get; }
    uint Depth { get; set; }
    uint Quality { set; }
    MagickFormat Format { get; }
    bool HasAlpha { get; }
    ColorSpace ColorSpace { get; set; }
    ColorType ColorType { set; }
    FilterType FilterType { set; }
    MagickColor BackgroundColor { set; }
    MagickImageSettings Settings { get; }
    void AutoOrient();
    void Strip();
    void Resize(MagickGeometry geometry);
    void Alpha(AlphaOption option);
    IMagickImage<TQuantumType> Clone();
    byte[] ToByteArray(MagickFormat format);
    ColorProfile? GetColorProfile();
    bool TransformColorSpace(ColorProfile target);
    void RemoveProfile(string name);
    IPixelCollection<TQuantumType> GetPixels();
}

public interface IPixelCollection<TQuantumType> : IDisposable where TQuantumType : struct
{
    uint Channels { get; }
    TQuantumType[] GetArea(int x, int y, uint width, uint height);
    void SetArea(int x, int y, uint width, uint height, TQuantumType[] values);
}

public sealed class MagickImageSettings
{
    private readonly Q8::ImageMagick.IMagickSettings<byte> _settings;
    internal MagickImageSettings(Q8::ImageMagick.IMagickSettings<byte> settings) => _settings = settings;
    public void SetDefine(MagickFormat format, string name, bool flag) => _settings.SetDefine(Q8Format(format), name, flag);
    public void SetDefine(MagickFormat format, string name, int value) => _settings.SetDefine(Q8Format(format), name, value);
    public void SetDefine(MagickFormat format, string name, string value) => _settings.SetDefine(Q8Format(format), name, value);
    internal static Q8::ImageMagick.MagickFormat Q8Format(MagickFormat format) => Names.Map(format, Q8::ImageMagick.MagickFormat.Unknown);
}

public sealed class MagickImage : IMagickImage<ushort>
{
    private readonly Q8::ImageMagick.IMagickImage<byte> _image;
    internal MagickImage(Q8::ImageMagick.IMagickImage<byte> image) => _image = image;
    public MagickImage(Stream stream, MagickReadSettings settings) : this(MagickException.Run(() => new Q8::ImageMagick.MagickImage(stream, settings.ToQ8()))) { }
    public MagickImage(byte[] data, MagickReadSettings settings) : this(MagickException.Run(() => new Q8::ImageMagick.MagickImage(data, settings.ToQ8()))) { }

    public uint Width => _image.Width;
    public uint Height => _image.Height;
    public uint Depth { get => _image.Depth; set => _image.Depth = value; }
    public uint Quality { set => _image.Quality = value; }
    public MagickFormat Format => Names.Map(_image.Format, MagickFormat.Unknown);
    public bool HasAlpha => _image.HasAlpha;
    public ColorSpace ColorSpace { get => Names.Map(_image.ColorSpace, ColorSpace.Undefined); set => _image.ColorSpace = Names.Map(value, Q8::ImageMagick.ColorSpace.Undefined); }
    public ColorType ColorType { set => _image.ColorType = Names.Map(value, Q8::ImageMagick.ColorType.Undefined); }
    public FilterType FilterType { set => _image.FilterType = Names.Map(value, Q8::ImageMagick.FilterType.Undefined); }
    public MagickColor BackgroundColor { set => _image.BackgroundColor = value.Value; }
    public MagickImageSettings Settings => new(_image.Settings);

    public void AutoOrient() => MagickException.Run(_image.AutoOrient);
    public void Strip() => MagickException.Run(_image.Strip);
    public void Resize(MagickGeometry geometry) => MagickException.Run(() => _image.Resize(geometry.ToQ8()));
    public void Alpha(AlphaOption option) => MagickException.Run(() => _image.Alpha(Names.Map(option, Q8::ImageMagick.AlphaAction.Undefined)));
    public IMagickImage<ushort> Clone() => new MagickImage(MagickException.Run(_image.Clone));
    public byte[] ToByteArray(MagickFormat format) => MagickException.Run(() => _image.ToByteArray(MagickImageSettings.Q8Format(format)));
    public ColorProfile? GetColorProfile() => _image.GetColorProfile() is { } profile ? new ColorProfile(profile) : null;
    public bool TransformColorSpace(ColorProfile target) => MagickException.Run(() => _image.TransformColorSpace(target.Value));
    public void RemoveProfile(string name) => _image.RemoveProfile(name);
    public IPixelCollection<ushort> GetPixels() => new PixelCollection(_image.GetPixels());
    public void Dispose() => _image.Dispose();

    private sealed class PixelCollection(Q8::ImageMagick.IPixelCollection<byte> pixels) : IPixelCollection<ushort>
    {
        public uint Channels => pixels.Channels;
        /// <summary>
        /// Unlike Q16, which keeps all 16 bits, this stub stores only 8. SetArea with 1000 stores
        /// (1000 + 128) / 257 = 4, and GetArea then gives 1028. Only multiples of 257, such as 0
        /// and 65535, survive a round trip unchanged.
        /// </summary>
        public ushort[] GetArea(int x, int y, uint width, uint height)
            => Array.ConvertAll(MagickException.Run(() => pixels.GetArea(x, y, width, height))!, value => (ushort)(value * 257));
        public void SetArea(int x, int y, uint width, uint height, ushort[] values)
            => MagickException.Run(() => pixels.SetArea(x, y, width, height, Array.ConvertAll(values, value => (byte)((value + 128) / 257))));
        public void Dispose() => pixels.Dispose();
    }
}

public sealed class MagickImageCollection : IDisposable
{
    private readonly Q8::ImageMagick.MagickImageCollection _images = [];
    public int Count => _images.Count;
    /// <summary>The image stays the collection's: disposing the collection disposes it.</summary>
    public IMagickImage<ushort> this[int index] => new MagickImage(_images[index]);
    public void Ping(Stream stream, MagickReadSettings settings) => MagickException.Run(() => _images.Ping(stream, settings.ToQ8()));
    public void Dispose() => _images.Dispose();
}
