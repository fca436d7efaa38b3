// Stand-in for Emgu.CV's CvInvoke (Emgu.CV is not served here): the four image statistics that
// SelviNo's camera checks call, computed over the Mat's pixels.
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        public static MCvScalar Mean(Mat src)
        {
            double[] mean = new double[4];
            MeanStdDev(src, mean, new double[4], null);
            return new MCvScalar(mean[0], mean[1], mean[2], mean[3]);
        }

        /// <summary>
        /// The code argument is ignored in this stub: every call converts three-channel BGR pixels
        /// to gray. Emgu.CV instead performs the conversion the code names.
        /// </summary>
        public static void CvtColor(Mat src, Mat dst, ColorConversion code)
        {
            // Bgr2Gray: Y = 0.299 R + 0.587 G + 0.114 B, as OpenCV weighs the channels.
            byte[] gray = new byte[src.Width * src.Height];
            for (int i = 0; i < gray.Length; i++)
            {
                int p = i * src.Channels;
                gray[i] = (byte)Math.Round(0.114 * src.Pixels[p] + 0.587 * src.Pixels[p + 1] + 0.299 * src.Pixels[p + 2]);
            }
            dst.SetPixels(gray, src.Width, src.Height, 1);
        }

        public static int CountNonZero(Mat src)
        {
            return src.Pixels.Count(p => p != 0);
        }

        public static void MeanStdDev(Mat src, Mat mean, Mat stdDev, Mat mask = null)
        {
            double[] means = new double[src.Channels];
            double[] deviations = new double[src.Channels];
            MeanStdDev(src, means, deviations, mask);
            mean.Values = new double[src.Channels, 1];
            stdDev.Values = new double[src.Channels, 1];
            for (int c = 0; c < src.Channels; c++)
            {
                mean.Values[c, 0] = means[c];
                stdDev.Values[c, 0] = deviations[c];
            }
        }

        private static void MeanStdDev(Mat src, double[] means, double[] deviations, Mat mask)
        {
            double[] sums = new double[src.Channels];
            double[] squares = new double[src.Channels];
            int count = 0;
            for (int i = 0; i < src.Width * src.Height; i++)
            {
                if (mask != null && mask.Pixels[i] == 0)
                {
                    continue;
                }
                count++;
                for (int c = 0; c < src.Channels; c++)
                {
                    double value = src.Pixels[i * src.Channels + c];
                    sums[c] += value;
                    squares[c] += value * value;
                }
            }
            for (int c = 0; c < src.Channels && count > 0; c++)
            {
                means[c] = sums[c] / count;
                deviations[c] = Math.Sqrt(Math.Max(0, squares[c] / count - means[c] * means[c]));
            }
        }
    }
}

namespace Emgu.CV.CvEnum
{
    public enum ColorConversion
    {
        Bgr2Gray = 6
    }

    public enum CapProp
    {
        Brightness = 10
    }
}

namespace Emgu.CV.Structure
{
    public struct MCvScalar
    {
        public double V0;
        public double V1;
        public double V2;
        public double V3;

        public MCvScalar(double v0, double v1, double v2, double v3)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }
    }

    public struct Bgr
    {
    }
}
