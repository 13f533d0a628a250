/*
 * Reads colour facts from a PNG's chunks and from the decoded image, then rewrites the pixels of
 * images that carry cICP signalling into sRGB code values. SourceAnalysis.Read walks the chunks
 * ahead of the image data to pick up the IHDR bit depth and a CRC-checked cICP chunk, and it
 * leaves the stream at position 0 for later reads. ColorProcessing.Normalize takes that result.
 * Without cICP it only converts or labels the image as sRGB. With cICP, each pixel is linearised,
 * converted to the code-1 primaries, tone-mapped when the transfer is HDR, pulled into gamut and
 * re-encoded.
 */
using ImageMagick;
using System.Buffers.Binary;

namespace WebPStudio.Core;

internal static class SourceAnalysis
{
    public static ImageAnalysis Read(Stream stream, IMagickImage<ushort> image)
    {
        // Starts from the decoded image's depth, which stands when the stream isn't a PNG or has
        // no 13-byte IHDR chunk.
        uint depth = image.Depth;
        CicpInfo? cicp = null;
        const ulong signature = 0x89504E470D0A1A0AUL;
        Span<byte> header = stackalloc byte[8];
        try
        {
            // The finally block resets the position to 0 even when a chunk is malformed, so the
            // caller can read the stream again from the start.
            stream.Position = 0;
            if (stream.Read(header) == header.Length
                && BinaryPrimitives.ReadUInt64BigEndian(header) == signature)
            {
                // Each pass needs 12 bytes left: 8 for the length and type, plus at least the
                // 4-byte CRC.
                while (stream.Position <= stream.Length - 12)
                {
                    stream.ReadExactly(header);
                    var length = BinaryPrimitives.ReadUInt32BigEndian(header[..4]);
                    // The chunk data plus its CRC must fit in what is left; for example, a chunk
                    // that claims 100 bytes with only 50 left after its header throws.
                    if (length > stream.Length - stream.Position - 4)
                    {
                        throw TextCatalog.InvalidData("Error.Raster");
                    }
                    // Scanning stops at the first image data or end chunk, so colour chunks placed
                    // after them are not read.
                    if (header[4..].SequenceEqual("IDAT"u8))
                    {
                        break;
                    }
                    if (header[4..].SequenceEqual("IEND"u8))
                    {
                        break;
                    }
                    if (header[4..].SequenceEqual("IHDR"u8) && length == 13)
                    {
                        var information = new byte[13];
                        stream.ReadExactly(information);
                        // Byte 8 of the IHDR data is the bit depth; the Seek then skips the CRC,
                        // which is not checked here.
                        depth = information[8];
                        stream.Seek(4, SeekOrigin.Current);
                    }
                    else if (header[4..].SequenceEqual("cICP"u8))
                    {
                        // A second cICP chunk, or one of the wrong size, is rejected rather than
                        // silently replacing the first.
                        if (length != 4 || cicp is not null)
                        {
                            throw TextCatalog.InvalidData("Error.ColorMetadata");
                        }
                        var chunk = new byte[8];
                        stream.ReadExactly(chunk);
                        // Reflected CRC-32 over the chunk type and its four data bytes, compared
                        // with the stored big-endian CRC after the final inversion.
                        uint crc = uint.MaxValue;
                        foreach (var value in "cICP"u8.ToArray().Concat(chunk.Take(4)))
                        {
                            crc ^= value;
                            for (var bit = 0; bit < 8; bit++)
                            {
                                crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0 : 0xEDB88320);
                            }
                        }
                        if (~crc != BinaryPrimitives.ReadUInt32BigEndian(chunk.AsSpan(4)))
                        {
                            throw TextCatalog.InvalidData("Error.ColorMetadata");
                        }
                        cicp = new CicpInfo(chunk[0], chunk[1], chunk[2], chunk[3]);
                    }
                    else
                    {
                        // Any other chunk, including an IHDR of the wrong length, is skipped
                        // together with its CRC.
                        stream.Seek(length + 4L, SeekOrigin.Current);
                    }
                }
            }
        }
        finally
        {
            stream.Position = 0;
        }

        // cICP values take precedence over the ICC description or the colour-space name.
        var color = image.GetColorProfile()?.Description ?? image.ColorSpace.ToString();
        if (cicp is not null)
        {
            color = $"cICP {cicp.Primaries}/{cicp.Transfer}/{cicp.Matrix}/{cicp.FullRange}";
        }
        // Only transfers 16 and 18 count as HDR, matching CicpInfo.IsHdr; a missing cICP also
        // yields HdrNotSignaled.
        string dynamicRange = cicp?.Transfer switch { 16 => "HdrPq", 18 => "HdrHlg", _ => "HdrNotSignaled" };
        return new ImageAnalysis(depth, image.HasAlpha, color, dynamicRange, Cicp: cicp);
    }
}

internal static class ColorProcessing
{
    public static ImageAnalysis Normalize(IMagickImage<ushort> image, ImageAnalysis analysis, CancellationToken cancellation)
    {
        // Without cICP the image keeps its code values, mapped through its ICC profile to sRGB
        // only when it has one, and the analysis comes back unchanged.
        var cicp = analysis.Cicp;
        if (cicp is null)
        {
            if (image.GetColorProfile() is not null)
            {
                image.TransformColorSpace(ColorProfiles.SRGB);
            }
            else
            {
                image.ColorSpace = ColorSpace.sRGB;
            }
            return analysis;
        }

        if (!cicp.Supported)
        {
            throw TextCatalog.InvalidData("Error.UnsupportedCicp");
        }

        // The colour type alone leaves a grayscale image with one colour channel, so gray pixels are
        // first turned into RGB, which keeps their code values.
        if (image.ColorSpace == ColorSpace.Gray)
        {
            image.ColorSpace = ColorSpace.sRGB;
        }
        // Forcing three colour channels, plus alpha when present, lets the loop read red, green
        // and blue at x, x+1 and x+2 and step over alpha untouched.
        image.ColorType = image.HasAlpha ? ColorType.TrueColorAlpha : ColorType.TrueColor;
        using var pixels = image.GetPixels();
        int channels = (int)pixels.Channels;
        // Limited-range codes are scaled from the source bit depth into the 16-bit range. At 8
        // bits codeMultiplier is 1/255, so code 16 maps to 0 and code 235 maps to 1; at 10 bits
        // black sits at 64/1023.
        double codeMultiplier = Math.Pow(2, analysis.BitDepth - 8d) / (Math.Pow(2, analysis.BitDepth) - 1);
        double Signal(ushort code) => cicp.FullRange == 1 ? code / 65535.0 : Math.Clamp((code / 65535.0 - 16 * codeMultiplier) / (219 * codeMultiplier), 0, 1);
        for (int y = 0; y < image.Height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            var row = pixels.GetArea(0, y, image.Width, 1);
            for (int x = 0; x < row.Length; x += channels)
            {
                // Decode returns 0..1 for the SDR curves, 0..10000 for transfer 16, and 0..1 scene
                // light for transfer 18.
                double red = Decode(Signal(row[x]), cicp.Transfer);
                double green = Decode(Signal(row[x + 1]), cicp.Transfer);
                double blue = Decode(Signal(row[x + 2]), cicp.Transfer);
                // Transfer 18 gets a display gain of 1000 times luminance to the 0.2 power, so
                // scene white 1.0 becomes 1000, on the same absolute scale as transfer 16.
                if (cicp.Transfer == 18)
                {
                    double luminance = cicp.Primaries == 9
                        ? 0.2627 * red + 0.678 * green + 0.0593 * blue
                        : 0.2126 * red + 0.7152 * green + 0.0722 * blue;
                    double gain = 1000 * Math.Pow(Math.Max(0, luminance), 0.2);
                    red *= gain;
                    green *= gain;
                    blue *= gain;
                }

                (red, green, blue) = cicp.Primaries switch
                {
                    9 => (1.660491 * red - 0.587641 * green - 0.07285 * blue, -0.12455 * red + 1.1329 * green - 0.008349 * blue, -0.018151 * red - 0.100579 * green + 1.11873 * blue),
                    12 => (1.22494 * red - 0.22494 * green, -0.042057 * red + 1.042057 * green, -0.019638 * red - 0.078636 * green + 1.098274 * blue),
                    _ => (red, green, blue)
                };

                // Luminance after conversion to the code-1 primaries; each row of the matrices
                // above sums to 1, so white stays white.
                double linear = Math.Max(0, 0.2126 * red + 0.7152 * green + 0.0722 * blue);
                if (cicp.IsHdr && linear > 0)
                {
                    // A value of 203 maps to 0.75, and above that a soft exponential knee
                    // approaches 1: 406 gives a reference of 1.5, which maps to about 0.988.
                    // Scaling all three channels by mapped/linear keeps the hue.
                    double reference = linear * 0.75 / 203;
                    double mapped = reference <= 0.75 ? reference : 0.75 + 0.25 * (1 - Math.Exp(-4 * (reference - 0.75)));
                    double luminanceGain = mapped / linear;
                    red *= luminanceGain;
                    green *= luminanceGain;
                    blue *= luminanceGain;
                    linear = mapped;
                }

                // Out-of-gamut channels are pulled toward the grey of equal luminance by the
                // smallest factor that fits all three into 0..1. For example, neutral 0.5 with red
                // 1.5 gives saturation 0.5, so red lands exactly on 1.0.
                double neutral = Math.Clamp(linear, 0, 1);
                double saturation = 1;
                void LimitChroma(double value)
                {
                    if (value > 1)
                    {
                        saturation = Math.Min(saturation, (1 - neutral) / (value - neutral));
                    }
                    if (value < 0)
                    {
                        saturation = Math.Min(saturation, neutral / (neutral - value));
                    }
                }
                LimitChroma(red);
                LimitChroma(green);
                LimitChroma(blue);
                row[x] = Srgb(neutral + (red - neutral) * saturation);
                row[x + 1] = Srgb(neutral + (green - neutral) * saturation);
                row[x + 2] = Srgb(neutral + (blue - neutral) * saturation);
            }
            pixels.SetArea(0, y, image.Width, 1, row);
        }
        // The pixels are now sRGB code values, so any ICC profile is dropped to keep it from being
        // applied to them a second time.
        image.RemoveProfile("icc");
        image.RemoveProfile("icm");
        image.ColorSpace = ColorSpace.sRGB;
        // ToneMapped is true only for transfers 16 and 18.
        return analysis with { ToneMapped = cicp.IsHdr };
    }

    /// <summary>
    /// Transfer 13 uses the inverse sRGB curve; every other code falls to the last two arms, so
    /// transfers 1, 14 and 15 share that curve.
    /// </summary>
    private static double Decode(double v, byte transfer) => transfer switch
    {
        16 => 10000 * Math.Pow(Math.Max(Math.Pow(v, 1 / 78.84375) - .8359375, 0) / (18.8515625 - 18.6875 * Math.Pow(v, 1 / 78.84375)), 1 / .1593017578125),
        18 => v <= 0.5 ? v * v / 3 : (Math.Exp((v - .55991073) / .17883277) + .28466892) / 12,
        13 when v <= .04045 => v / 12.92,
        13 => Math.Pow((v + .055) / 1.055, 2.4),
        _ when v < .081 => v / 4.5,
        _ => Math.Pow((v + .099) / 1.099, 2.2222222222222223)
    };

    /// <summary>
    /// Clamps to 0..1, then encodes linear light with the sRGB curve into 16 bits: 1.0 gives 65535,
    /// and 0.001 stays on the linear segment as 847.
    /// </summary>
    private static ushort Srgb(double v)
    {
        v = Math.Clamp(v, 0D, 1D);
        return (ushort)Math.Round(65535 * (v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - .055));
    }
}
