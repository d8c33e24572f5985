// Stand-in for TurboJpegWrapper, which no registry here serves: the decoder that MarkerDetection
// calls, handed on to libjpeg-turbo (Debian's libturbojpeg0) through its C API.
using System;
using System.Runtime.InteropServices;
using Emgu.CV;
using Emgu.CV.Structure;

namespace TurboJpegWrapper
{
    public enum TJPixelFormats { TJPF_GRAY = 6 }

    [Flags]
    public enum TJFlags { FASTDCT = 2048 }

    public class JpegDecompressor
    {
        const string library = "libturbojpeg.so.0";

        [DllImport(library)]
        static extern IntPtr tjInitDecompress();

        [DllImport(library)]
        static extern int tjDecompressHeader3(IntPtr handle, IntPtr jpegBuf, UIntPtr jpegSize, out int width, out int height, out int subsampling, out int colorspace);

        [DllImport(library)]
        static extern IntPtr tjGetScalingFactors(out int count);

        [DllImport(library)]
        static extern int tjDecompress2(IntPtr handle, IntPtr jpegBuf, UIntPtr jpegSize, byte[] dstBuf, int width, int pitch, int height, int pixelFormat, int flags);

        [DllImport(library)]
        static extern int tjDestroy(IntPtr handle);

        /// <summary>
        /// Decodes the JPEG in jpegBuf to gray at the largest of the library's scaling factors, at
        /// most 1, that keeps both sides within size (the smallest factor when none does).
        /// Throws on any libjpeg-turbo error.
        /// </summary>
        public Image<Gray, byte> Decompress(IntPtr jpegBuf, ulong jpegBufSize, TJPixelFormats pixelFormat, TJFlags flags, int size)
        {
            IntPtr handle = tjInitDecompress();
            try
            {
                int width, height, subsampling, colorspace, count;
                Check(tjDecompressHeader3(handle, jpegBuf, (UIntPtr)jpegBufSize, out width, out height, out subsampling, out colorspace));
                IntPtr factors = tjGetScalingFactors(out count);
                // The library lists its factors from the largest (2/1) down to the smallest (1/8).
                int scaledWidth = 0, scaledHeight = 0;
                for (int i = 0; i < count; i++)
                {
                    // Each factor is two ints, num and denom.
                    int num = Marshal.ReadInt32(factors, 8 * i), denom = Marshal.ReadInt32(factors, 8 * i + 4);
                    scaledWidth = (width * num + denom - 1) / denom;
                    scaledHeight = (height * num + denom - 1) / denom;
                    if (num <= denom && scaledWidth <= size && scaledHeight <= size)
                        break;
                }
                var image = new Image<Gray, byte>(scaledWidth, scaledHeight);
                var pixels = new byte[scaledWidth * scaledHeight];
                Check(tjDecompress2(handle, jpegBuf, (UIntPtr)jpegBufSize, pixels, scaledWidth, 0, scaledHeight, (int)pixelFormat, (int)flags));
                Buffer.BlockCopy(pixels, 0, image.Data, 0, pixels.Length);
                return image;
            }
            finally
            {
                tjDestroy(handle);
            }
        }

        static void Check(int status)
        {
            if (status != 0)
                throw new InvalidOperationException("libjpeg-turbo could not decode the image.");
        }
    }
}
