/*
 * Creates CefSharp bitmap info objects that are marked as popup or not, and that all share the
 * lock object given at construction.
 */
#region

using CefSharp;
using CefSharp.Internals;

#endregion

namespace ElveDex
{
    public class BitmapFactory : IBitmapFactory
    {
        private readonly object bitmapLock;
        public BitmapFactory(object lockObject)
        {
            // Each created bitmap gets this same lock reference, so the caller and every bitmap
            // synchronize on one object.
            this.bitmapLock = lockObject;
        }
        #region IBitmapFactory Members
        BitmapInfo IBitmapFactory.CreateBitmap(bool isPopup, double dpiScale)
        {
            return new CalveVoBitmapInfo
            {
                IsPopup = isPopup,
                BitmapLock = bitmapLock
            };
        }
        #endregion
    }
}
