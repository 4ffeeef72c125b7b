/*
 * Carries one render's BitmapInfo to event handlers, with a settable IsPopup flag; the bitmap
 * itself can only be set through the constructor.
 */
using CefSharp.Internals;
using System;

namespace ElveDex
{
    public class ChromiumRenderingEventArgs : EventArgs
    {
        private BitmapInfo bitmapInfo;
        private bool isPopup;
        public BitmapInfo BitmapInfo { get { return bitmapInfo; } private set { bitmapInfo = value; } }
        public bool IsPopup { get { return isPopup; } set { isPopup = value; } }

        public ChromiumRenderingEventArgs(BitmapInfo bitmapInfo)
        {
            BitmapInfo = bitmapInfo;
        }
    }
}
