// Stand-in for Emgu CV, which no registry here serves: the colour types and enum values called.
namespace Emgu.CV.Structure
{
    public interface IColor
    {
        int Dimension { get; }
    }

    public struct Gray : IColor
    {
        public Gray(double intensity)
        {
            Intensity = intensity;
        }

        public double Intensity { get; set; }

        public int Dimension { get { return 1; } }
    }

    public struct Bgr : IColor
    {
        public int Dimension { get { return 3; } }
    }
}

namespace Emgu.CV.CvEnum
{
    public enum ADAPTIVE_THRESHOLD_TYPE { CV_ADAPTIVE_THRESH_GAUSSIAN_C = 1 }

    public enum THRESH { CV_THRESH_BINARY_INV = 1 }

    public enum CHAIN_APPROX_METHOD { CV_CHAIN_APPROX_NONE = 1 }

    public enum RETR_TYPE { CV_RETR_LIST = 1 }

    public enum INTER { CV_INTER_LANCZOS4 = 4 }

    public enum WARP { CV_WARP_DEFAULT = 0 }
}
