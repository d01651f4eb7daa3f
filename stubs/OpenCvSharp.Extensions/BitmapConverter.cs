// Stand-in for the OpenCvSharp4.Extensions package (not served here): only the Bitmap <-> Mat
// conversions the plug-in calls. 8-bit Mats of 1, 3 or 4 channels; pixels are copied row by row
// through LockBits.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Mat ToMat(Bitmap src)
        {
            MatType type;
            PixelFormat format;
            switch (src.PixelFormat)
            {
                case PixelFormat.Format24bppRgb:
                    type = MatType.CV_8UC3;
                    format = PixelFormat.Format24bppRgb;
                    break;
                // Every other format becomes four channels here; OpenCvSharp makes 8bpp indexed
                // one channel.
                default:
                    type = MatType.CV_8UC4;
                    format = PixelFormat.Format32bppArgb;
                    break;
            }
            Mat dst = new Mat(src.Height, src.Width, type);
            BitmapData data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, format);
            try
            {
                Copy(data.Scan0, data.Stride, dst.Data, (int)dst.Step(), src.Height, src.Width * dst.ElemSize());
            }
            finally
            {
                src.UnlockBits(data);
            }
            return dst;
        }

        public static Bitmap ToBitmap(this Mat src)
        {
            Mat source = src;
            // One channel gives 24bpp here; OpenCvSharp gives an 8bpp indexed bitmap.
            if (src.Channels() == 1)
            {
                source = new Mat();
                Cv2.CvtColor(src, source, ColorConversionCodes.GRAY2BGR);
            }
            PixelFormat format = source.Channels() == 4 ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb;
            Bitmap dst = new Bitmap(source.Width, source.Height, format);
            BitmapData data = dst.LockBits(new Rectangle(0, 0, dst.Width, dst.Height), ImageLockMode.WriteOnly, format);
            try
            {
                Copy(source.Data, (int)source.Step(), data.Scan0, data.Stride, source.Height, source.Width * source.ElemSize());
            }
            finally
            {
                dst.UnlockBits(data);
                if (source != src)
                {
                    source.Dispose();
                }
            }
            return dst;
        }

        private static void Copy(IntPtr from, int fromStride, IntPtr to, int toStride, int rows, int rowBytes)
        {
            byte[] row = new byte[rowBytes];
            for (int y = 0; y < rows; y++)
            {
                Marshal.Copy(from + y * fromStride, row, 0, rowBytes);
                Marshal.Copy(row, 0, to + y * toStride, rowBytes);
            }
        }
    }
}
