namespace WebPStudio.Core;

public static class StructuralSimilarity
{
    private const int Window = 8;
    private const int Step = 4;
    private const double C1 = (0.01 * 255) * (0.01 * 255);
    private const double C2 = (0.03 * 255) * (0.03 * 255);

    /// <summary>
    /// The mean SSIM of two RGBA buffers of width x height pixels, over 8 x 8 windows four pixels
    /// apart: 1 for identical images, lower as the candidate loses structure. It is measured on
    /// luminance weighted by alpha, so a transparent pixel counts as black in both images whatever
    /// colour the encoder gave it.
    /// </summary>
    public static double Measure(byte[] reference, byte[] candidate, int width, int height)
    {
        if (width < 1 || height < 1 || reference.Length != 4L * width * height || candidate.Length != reference.Length)
        {
            throw new ArgumentException("Both buffers must hold width x height RGBA pixels.");
        }

        double[] x = Luminance(reference), y = Luminance(candidate);
        int windowWidth = Math.Min(Window, width), windowHeight = Math.Min(Window, height);
        double total = 0;
        int windows = 0;
        for (int top = 0; top + windowHeight <= height; top += Step)
        {
            for (int left = 0; left + windowWidth <= width; left += Step)
            {
                double sumX = 0, sumY = 0, sumXX = 0, sumYY = 0, sumXY = 0;
                for (int row = top; row < top + windowHeight; row++)
                {
                    for (int index = row * width + left; index < row * width + left + windowWidth; index++)
                    {
                        sumX += x[index];
                        sumY += y[index];
                        sumXX += x[index] * x[index];
                        sumYY += y[index] * y[index];
                        sumXY += x[index] * y[index];
                    }
                }

                double count = windowWidth * windowHeight, meanX = sumX / count, meanY = sumY / count;
                double varianceX = sumXX / count - meanX * meanX, varianceY = sumYY / count - meanY * meanY, covariance = sumXY / count - meanX * meanY;
                total += (2 * meanX * meanY + C1) * (2 * covariance + C2) / ((meanX * meanX + meanY * meanY + C1) * (varianceX + varianceY + C2));
                windows++;
            }
        }

        return total / windows;
    }

    private static double[] Luminance(byte[] rgba)
    {
        var luminance = new double[rgba.Length / 4];
        for (int pixel = 0; pixel < luminance.Length; pixel++)
        {
            int i = pixel * 4;
            luminance[pixel] = (0.2126 * rgba[i] + 0.7152 * rgba[i + 1] + 0.0722 * rgba[i + 2]) * rgba[i + 3] / 255;
        }

        return luminance;
    }
}
