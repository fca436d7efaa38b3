// Stand-in for Emgu.CV, which NuGet does not serve here: the Emgu.CV members that SelviNo calls,
// written from their callers. A Mat holds one frame's pixels (BGR or grey, row by row) or, as the
// output of CvInvoke.MeanStdDev, one value per channel.
namespace Emgu.CV
{
    public class Mat : IDisposable
    {
        internal byte[] Pixels = Array.Empty<byte>();
        internal int Width;
        internal int Height;
        internal int Channels;
        internal double[,] Values;

        public bool IsEmpty => Pixels.Length == 0 && Values == null;

        /// <summary>
        /// The values as rows and columns: a statistics Mat gives double[channels, 1], a frame
        /// byte[height, width, channels].
        /// </summary>
        public Array GetData(bool jagged = true)
        {
            if (Values != null)
            {
                return Values;
            }
            byte[,,] data = new byte[Height, Width, Channels];
            Buffer.BlockCopy(Pixels, 0, data, 0, Pixels.Length);
            return data;
        }

        internal void SetPixels(byte[] pixels, int width, int height, int channels)
        {
            Pixels = pixels;
            Width = width;
            Height = height;
            Channels = channels;
            Values = null;
        }

        public void Dispose()
        {
        }
    }
}

namespace Emgu.CV.Util
{
}
