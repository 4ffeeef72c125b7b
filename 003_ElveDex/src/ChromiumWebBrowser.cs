using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Internals;

namespace ElveDex
{
    /// <summary>
    /// One off-screen browser: its page runs in a BrowserHost, which calls back through the
    /// handlers set here; its frames are kept in LastRender.
    /// </summary>
    public class ChromiumWebBrowser : IWebBrowser, IRequestHandler
    {
        /// <summary>
        /// These are static, so every browser in the process shares the same credentials.
        /// </summary>
        public static string ProxyUsername, ProxyPassword, WebsiteUsername, WebsitePassword;

        private readonly BrowserHost host;
        /// <summary>
        /// The default view is 1024×768, which is also the page's reported scrollWidth before any
        /// resize.
        /// </summary>
        private Size size = new Size(1024, 768);
        private bool focus, visible = true, mouseLeftDown;
        private Point mousePosition;

        /// <summary>
        /// The size to come back to after a full-page image; Width -1 when there is none.
        /// </summary>
        public Size oldSize = new Size(-1, -1);

        public ChromiumWebBrowser()
        {
            RenderProcessMessageHandler = new RenderProcessMessageHandler();
            JsDialogHandler = new JsDialogHandler();
            FocusHandler = new FocusHandler(this);
            DialogHandler = new FileDialogHandler(this);
            BitmapFactory = new BitmapFactory(new object());
            // The handlers are set before the host, which calls back through them.
            host = new BrowserHost(this);
            host.RegisterJsObject("boundObject", new BoundObject(this));
        }

        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }
        public IJsDialogHandler JsDialogHandler { get; set; }
        public IFocusHandler FocusHandler { get; set; }
        public IDialogHandler DialogHandler { get; set; }
        public IBitmapFactory BitmapFactory { get; set; }
        /// <summary>
        /// The request handler is always this object and cannot be replaced.
        /// </summary>
        public IRequestHandler RequestHandler { get { return this; } }
        public BrowserSettings BrowserSettings { get; } = new BrowserSettings();

        public bool IsBrowserInitialized { get { return true; } }
        public bool IsLoading { get { return host.IsLoading; } }
        public bool DomReady { get; set; }

        public Dictionary<string, string> ReplacementHeaders { get; set; }
        public string Referrer { get; set; }
        public bool AllowCss { get; set; } = true;
        public bool AllowJavascript { get; set; } = true;
        public bool AllowImages { get; set; } = true;
        public string AllowPopups { get; set; }
        public bool AllowFlash { get; set; }

        public AutoResetEvent FileResponseEvent { get; } = new AutoResetEvent(false);
        public string FileResponse { get; set; }

        public bool FindingImage { get; set; }
        public bool RenderingPaused { get; set; }

        /// <summary>
        /// While set, frames are kept even when rendering is paused.
        /// </summary>
        public bool SaveRender { get; set; }
        public int OldScrollX { get; set; } = -1;
        public int OldScrollY { get; set; } = -1;
        public byte[] LastRender { get; private set; }
        public Size LastRenderSize { get; private set; }

        public Size Size
        {
            get { return size; }
            set
            {
                size = value;
                // Every assignment is sent to the host, even one with the same size.
                host.WasResized();
            }
        }

        public bool Focus
        {
            get { return focus; }
            set
            {
                focus = value;
                host.SendFocusEvent(value);
            }
        }

        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                // The host takes "hidden", which is the opposite of Visible.
                host.WasHidden(!value);
            }
        }

        public Point MousePosition
        {
            get { return mousePosition; }
            set
            {
                mousePosition = value;
                host.SendMouseMoveEvent(value.X, value.Y);
            }
        }

        public bool MouseLeftDown
        {
            get { return mouseLeftDown; }
            set
            {
                mouseLeftDown = value;
                // The click happens at the last MousePosition, so set the position first. True
                // sends a button-down event and false a button-up event.
                host.SendMouseClickEvent(mousePosition.X, mousePosition.Y, !value);
            }
        }

        public void Load(string url)
        {
            // DomReady is cleared before the load starts, so it cannot report the previous page as
            // ready.
            DomReady = false;
            host.Load(url);
        }

        public void LoadHtml(string html, string url)
        {
            DomReady = false;
            host.LoadHtml(html, url);
        }

        public void Reload() { host.Reload(); }
        public void Stop() { host.Stop(); }
        public void Back() { host.GoBack(); }
        public void Forward() { host.GoForward(); }

        public void ExecuteScriptAsync(string script)
        {
            host.ExecuteJavaScriptAsync(script);
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return host.EvaluateScriptAsync(script);
        }

        public void KeyPress(int keyCode) { host.SendKeyEvent("char", keyCode); }
        public void KeyDown(int keyCode) { host.SendKeyEvent("keydown", keyCode); }
        public void KeyUp(int keyCode) { host.SendKeyEvent("keyup", keyCode); }

        public void SendMouseWheelEvent(int x, int y, int deltaX, int deltaY)
        {
            host.SendMouseWheelEvent(x, y, deltaX, deltaY);
        }

        public void ShowDevTools() { host.ShowDevTools(); }
        public void Undo() { host.Undo(); }
        public void Redo() { host.Redo(); }
        public void Cut() { host.Cut(); }
        public void Copy() { host.Copy(); }
        public void Paste() { host.Paste(); }
        public void Delete() { host.Delete(); }
        public void SelectAll() { host.SelectAll(); }

        /// <summary>
        /// Brings back the size from before the full-page image.
        /// </summary>
        public void ResetBrowserHeight()
        {
            if (oldSize.Width > 0)
            {
                // SaveRender is cleared first, so the frame painted for the old size is kept only
                // while rendering is not paused.
                SaveRender = false;
                Size = oldSize;
                // Width returns to -1, so a second call does nothing.
                oldSize = new Size(-1, -1);
            }
        }

        void IWebBrowser.OnPaint(BitmapInfo bitmap)
        {
            // Only CalveVoBitmapInfo frames are accepted. Any other BitmapInfo throws
            // InvalidCastException.
            var frame = (CalveVoBitmapInfo) bitmap;
            lock (frame.BitmapLock)
            {
                // While rendering is paused, frames are dropped unless SaveRender is set.
                if (!RenderingPaused || SaveRender)
                {
                    LastRender = frame.Buffer;
                    LastRenderSize = new Size(frame.Width, frame.Height);
                }
            }
        }

        /// <summary>
        /// Runs Program.PersistentJS in each page once it has loaded.
        /// </summary>
        void IWebBrowser.OnLoadingStateChange(bool isLoading)
        {
            // This runs after every load ends, including reloads and back or forward moves. An
            // empty script is skipped.
            if (!isLoading && !string.IsNullOrEmpty(Program.PersistentJS))
                host.ExecuteJavaScriptAsync(Program.PersistentJS);
        }

        bool IRequestHandler.OnBeforeResourceLoad(IWebBrowser browserControl, Request request)
        {
            if (ReplacementHeaders != null)
            {
                foreach (var header in ReplacementHeaders)
                    request.Headers[header.Key] = header.Value;
            }
            if (!string.IsNullOrEmpty(Referrer))
                request.ReferrerUrl = Referrer;
            // Returning false cancels the resource. Types not listed here are always allowed.
            switch (request.ResourceType)
            {
                case ResourceType.Stylesheet:
                    return AllowCss;
                case ResourceType.Script:
                    return AllowJavascript;
                case ResourceType.Image:
                    return AllowImages;
            }
            return true;
        }

        /// <summary>
        /// Answers with the website or the proxy credentials that the studio set; none gives up.
        /// </summary>
        bool IRequestHandler.GetAuthCredentials(IWebBrowser browserControl, bool isProxy, string host, IAuthCallback callback)
        {
            var username = isProxy ? ProxyUsername : WebsiteUsername;
            // Only a null username gives up. An empty one still answers, and the password may be
            // null.
            if (username == null)
                return false;
            callback.Continue(username, isProxy ? ProxyPassword : WebsitePassword);
            return true;
        }
    }
}
