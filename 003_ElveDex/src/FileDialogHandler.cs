using System.Collections.Generic;
using CefSharp;

namespace ElveDex
{
    /// <summary>
    /// Answers a page's file dialog with the browser's FileResponse once choose_file sets
    /// FileResponseEvent. BoundObject hands it the page element behind the dialog.
    /// </summary>
    public class FileDialogHandler : IDialogHandler
    {
        private readonly ChromiumWebBrowser browser;

        public FileDialogHandler(ChromiumWebBrowser browser)
        {
            this.browser = browser;
        }

        public object ElementInfo { get; set; }
        public bool ReceivedJs { get; set; }

        public bool OnFileDialog(IWebBrowser browserControl, string title, IFileDialogCallback callback)
        {
            browser.FileResponseEvent.WaitOne();
            callback.Continue(new List<string> { browser.FileResponse });
            ReceivedJs = false;
            return true;
        }
    }
}
