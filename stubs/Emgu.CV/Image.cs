// Stand-in for Emgu.CV's Image<TColor, TDepth> (Emgu.CV is not served here): a BGR byte frame
// taken from a Mat and turned into a System.Drawing bitmap.
using System.Drawing;
using System.Drawing.Imaging;

namespace Emgu.CV
{
    public class Image<TColor, TDepth> : IDisposable
    {
        private readonly Mat _mat;

        public Image(Mat mat)
        {
            _mat = mat;
        }

        public Bitmap ToBitmap()
        {
            Bitmap bitmap = new Bitmap(_mat.Width, _mat.Height, PixelFormat.Format24bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, _mat.Width, _mat.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < _mat.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(_mat.Pixels, y * _mat.Width * 3, data.Scan0 + y * data.Stride, _mat.Width * 3);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        public void Dispose()
        {
        }
    }
}
