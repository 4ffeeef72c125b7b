/*
 * Mirrors CEF focus events into the browser's Focus flag.
 */
using CefSharp;

namespace ElveDex
{
    public class FocusHandler : IFocusHandler
    {
        private readonly ChromiumWebBrowser browser;

        public FocusHandler(ChromiumWebBrowser browser)
        {
            this.browser = browser;
        }

        public virtual void OnGotFocus()
        {
            browser.Focus = true;
        }

        /// <summary>
        /// Returning true cancels the focus change, so focus requested by navigation is refused
        /// while other sources are allowed.
        /// </summary>
        public virtual bool OnSetFocus(CefFocusSource source)
        {
            return source == CefFocusSource.FocusSourceNavigation;
        }

        public virtual void OnTakeFocus(bool next)
        {
            browser.Focus = false;
        }
    }
}
