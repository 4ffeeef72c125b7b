/*
 * Wraps a pixel buffer as a 4-channel, 8-bit Emgu CV Mat by copying the bytes into unmanaged
 * memory that the Mat points at; Dispose releases both.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

using Emgu.CV;
using Emgu.CV.CvEnum;
using System.Runtime.InteropServices;

namespace ElveDex
{
    public class FindableImage : IDisposable
    {
        public int width;
        public int height;
        public Mat target;
        private IntPtr unmanagedPointer;


        public FindableImage(int w, int h, byte[] pixels)
        {
            width = w;
            height = h;
            unmanagedPointer = Marshal.AllocHGlobal(pixels.Length);
            Marshal.Copy(pixels, 0, unmanagedPointer, pixels.Length);
            target = new Mat(new Size(width, height), Emgu.CV.CvEnum.DepthType.Cv8U, 4, unmanagedPointer, 0);
        }

        public void Dispose()
        {
            // The Mat is released before the memory it references is freed.
            target.Dispose();
            Marshal.FreeHGlobal(unmanagedPointer);
        }
    }


    
}
