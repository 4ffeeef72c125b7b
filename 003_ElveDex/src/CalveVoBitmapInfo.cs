using CefSharp.Internals;

namespace ElveDex
{
    /// <summary>
    /// Holds the last frame painted: its size and its pixels, four bytes each.
    /// </summary>
    public class CalveVoBitmapInfo : BitmapInfo
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public byte[] Buffer { get; private set; }

        public override void SetFrame(int width, int height, byte[] buffer)
        {
            lock (BitmapLock)
            {
                Width = width;
                Height = height;
                Buffer = buffer;
            }
        }
    }
}
