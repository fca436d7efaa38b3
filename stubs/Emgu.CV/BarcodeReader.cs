// Stand-in for ZXing.Net's Emgu.CV binding (ZXing.EmguCV, not served here): a ZXing.Net reader
// that takes a Mat and hands its pixels to ZXing.Net's own decoder.
using Emgu.CV;

namespace ZXing.EmguCV
{
    public class BarcodeReader : BarcodeReader<Mat>
    {
        public BarcodeReader()
            : base(mat => new RGBLuminanceSource(mat.Pixels, mat.Width, mat.Height,
                mat.Channels == 1 ? RGBLuminanceSource.BitmapFormat.Gray8 : RGBLuminanceSource.BitmapFormat.BGR24))
        {
        }
    }
}
