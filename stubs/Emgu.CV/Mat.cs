// Stand-in for Emgu.CV, which no registry serves here: the Mat constructor and DepthType that
// FindableImage uses, and Dispose. It does no image processing.
using System;
using System.Drawing;

namespace Emgu.CV.CvEnum
{
    public enum DepthType { Cv8U }
}

namespace Emgu.CV
{
    public class Mat : IDisposable
    {
        public Mat(Size size, CvEnum.DepthType depthType, int channels, IntPtr data, int step)
        {
        }

        public void Dispose()
        {
        }
    }
}
