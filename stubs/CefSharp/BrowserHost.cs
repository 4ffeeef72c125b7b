// Stand-in for CefSharp's browser and Chromium (see Cef.cs): loads a page's document through
// WebRequest, keeps history, runs scripts with Jint in a page scope, paints a blank frame of the
// view's size, and writes each input, edit, focus, visibility and dev-tools call to standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Jint;
using CefSharp.Internals;

namespace CefSharp
{
    /// <summary>
    /// Loads pages one after another by chaining each LoadPage onto the task of the load before it,
    /// so Navigate returns at once. History is a list of url and html pairs with a current index.
    /// Go moves that index and loads the entry again without adding to the list, while a new load
    /// first drops the entries after the current one. Each load takes a number from loads, and Stop
    /// copies that count into stopped, so every load already queued is dropped once its fetch ends.
    /// scriptLock guards the page scope shared by loads and scripts.
    /// </summary>
    public class BrowserHost : IBrowser, IFrame
    {
        // The page scope: the window, document.addEventListener and its listeners, window.scroll.
        private const string PageScript = @"var window = this, __listeners = {};
var document = { body: __body, addEventListener: function (type, listener) { (__listeners[type] = __listeners[type] || []).push(listener); } };
window.scroll = function (x, y) { __body.scrollLeft = x; __body.scrollTop = y; };
function __raise(type) { (__listeners[type] || []).forEach(function (listener) { listener(); }); }";

        private readonly IWebBrowser owner;
        private readonly Dictionary<string, object> boundObjects = new Dictionary<string, object>();
        private readonly List<KeyValuePair<string, string>> history = new List<KeyValuePair<string, string>>();
        private readonly object scriptLock = new object();
        private int current = -1;
        private int loads, stopped;
        private Task loading = Task.FromResult(0);
        private Engine page;
        private BitmapInfo bitmap;

        public BrowserHost(IWebBrowser owner)
        {
            this.owner = owner;
        }

        public bool IsLoading { get; private set; }

        /// <summary>
        /// Holds the object in each page under the name, its methods under camel-case names.
        /// </summary>
        public void RegisterJsObject(string name, object value)
        {
            boundObjects[name] = value;
        }

        public void Load(string url)
        {
            Navigate(url, null, true);
        }

        public void LoadHtml(string html, string url)
        {
            Navigate(url, html, true);
        }

        public void Reload()
        {
            Go(0);
        }

        public void GoBack()
        {
            Go(-1);
        }

        public void GoForward()
        {
            Go(1);
        }

        /// <summary>
        /// The pages being loaded are dropped.
        /// </summary>
        public void Stop()
        {
            stopped = loads;
            IsLoading = false;
        }

        private void Go(int offset)
        {
            KeyValuePair<string, string> entry;
            lock (history)
            {
                if (current + offset < 0 || current + offset >= history.Count)
                    return;
                current += offset;
                entry = history[current];
            }
            Navigate(entry.Key, entry.Value, false);
        }

        /// <summary>
        /// Loads the page in the background, after the loads before it: its document (or the html
        /// given), then a new page scope, a frame, OnContextCreated and DOMContentLoaded.
        /// </summary>
        private void Navigate(string url, string html, bool addToHistory)
        {
            if (addToHistory)
            {
                lock (history)
                {
                    history.RemoveRange(current + 1, history.Count - current - 1);
                    history.Add(new KeyValuePair<string, string>(url, html));
                    current = history.Count - 1;
                }
            }
            var load = Interlocked.Increment(ref loads);
            IsLoading = true;
            owner.OnLoadingStateChange(true);
            lock (history)
                loading = loading.ContinueWith(previous => LoadPage(load, url, html), TaskScheduler.Default);
        }

        private void LoadPage(int load, string url, string html)
        {
            try
            {
                if (html == null)
                    Fetch(new Uri(url));
            }
            catch (Exception e)
            {
                // A failed fetch is only written to standard error and the blank page still loads,
                // where CefSharp would raise its LoadError event.
                Report("LoadError", url, e.Message);
            }
            if (load <= stopped)
                return;
            lock (scriptLock)
                page = NewPage();
            Paint();
            owner.RenderProcessMessageHandler?.OnContextCreated(owner, this, this);
            if (owner.FocusHandler != null && !owner.FocusHandler.OnSetFocus(CefFocusSource.FocusSourceNavigation))
                owner.FocusHandler.OnGotFocus();
            ExecuteJavaScriptAsync("__raise('DOMContentLoaded');");
            IsLoading = load != loads;
            owner.OnLoadingStateChange(false);
        }

        /// <summary>
        /// Requests the document as the owner's request handler sets it, keeping the cookies that
        /// the response sets; a 401 (or 407) is tried once more with the credentials given.
        /// </summary>
        private void Fetch(Uri url)
        {
            NetworkCredential credentials = null;
            var isProxy = false;
            while (true)
            {
                var request = WebRequest.Create(url);
                var http = request as HttpWebRequest;
                if (http != null)
                {
                    string proxy;
                    if (Cef.Settings != null && Cef.Settings.CefCommandLineArgs.TryGetValue("proxy-server", out proxy))
                        http.Proxy = new WebProxy(proxy);
                    http.CookieContainer = Cef.Cookies.Container;
                    http.UserAgent = Cef.Settings?.UserAgent;
                    var resource = new Request(url.AbsoluteUri, ResourceType.MainFrame);
                    if (owner.RequestHandler != null && !owner.RequestHandler.OnBeforeResourceLoad(owner, resource))
                        throw new WebException("The request was cancelled.");
                    foreach (var name in resource.Headers.AllKeys)
                    {
                        if (name.Equals("User-Agent", StringComparison.OrdinalIgnoreCase))
                            http.UserAgent = resource.Headers[name];
                        else if (name.Equals("Accept", StringComparison.OrdinalIgnoreCase))
                            http.Accept = resource.Headers[name];
                        else
                            http.Headers[name] = resource.Headers[name];
                    }
                    http.Referer = resource.ReferrerUrl;
                    if (credentials != null && isProxy)
                        http.Proxy.Credentials = credentials;
                    else
                        http.Credentials = credentials;
                }
                try
                {
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        // The document is read and dropped: its markup and scripts never run in
                        // the page scope, unlike Chromium, which parses and runs them.
                        reader.ReadToEnd();
                        Cef.Cookies.Remember(url);
                        Cef.Cookies.Remember(response.ResponseUri);
                        return;
                    }
                }
                catch (WebException e) when (credentials == null && e.Response is HttpWebResponse)
                {
                    var status = ((HttpWebResponse) e.Response).StatusCode;
                    isProxy = status == HttpStatusCode.ProxyAuthenticationRequired;
                    var callback = new Callback();
                    if (status != HttpStatusCode.Unauthorized && !isProxy || owner.RequestHandler == null ||
                        !owner.RequestHandler.GetAuthCredentials(owner, isProxy, url.Host, callback) || callback.Credentials == null)
                        throw;
                    credentials = callback.Credentials;
                }
            }
        }

        private Engine NewPage()
        {
            var scope = new Engine();
            scope.SetValue("__body", new PageBody(owner));
            scope.SetValue("alert", new Action<string>(message => Dialog(CefJsDialogType.Alert, message, null)));
            scope.SetValue("confirm", new Func<string, bool>(message => Dialog(CefJsDialogType.Confirm, message, null) != null));
            scope.SetValue("prompt", new Func<string, string, string>((message, text) => Dialog(CefJsDialogType.Prompt, message, text)));
            scope.Execute(PageScript);
            foreach (var bound in boundObjects)
            {
                scope.SetValue("__" + bound.Key, bound.Value);
                var methods = bound.Value.GetType().GetMethods().Where(method => method.DeclaringType != typeof(object) && !method.IsSpecialName).Select(method => method.Name).Distinct()
                    .Select(name => char.ToLowerInvariant(name[0]) + name.Substring(1) + ": function () { return __" + bound.Key + "." + name + ".apply(__" + bound.Key + ", arguments); }");
                scope.Execute("var " + bound.Key + " = { " + string.Join(", ", methods) + " };");
            }
            return scope;
        }

        /// <summary>
        /// Shows the dialog through the owner's handler: null when it is cancelled, else "" (no
        /// text is typed). Unhandled, an alert is shown and a confirm or prompt cancelled.
        /// </summary>
        private string Dialog(CefJsDialogType type, string message, string defaultText)
        {
            Report(type.ToString(), message);
            var callback = new Callback();
            var suppress = false;
            var handled = owner.JsDialogHandler != null &&
                owner.JsDialogHandler.OnJSDialog(owner, this, CurrentUrl, type, message, defaultText, callback, ref suppress);
            if (!handled)
                callback.Continue(type == CefJsDialogType.Alert);
            return callback.Success ? string.Empty : null;
        }

        private string CurrentUrl
        {
            get
            {
                lock (history)
                    return current < 0 ? "about:blank" : history[current].Key;
            }
        }

        public void ExecuteJavaScriptAsync(string script)
        {
            // This waits for the script to finish and writes any error to standard error, while
            // CefSharp's ExecuteJavaScriptAsync only queues the script and returns.
            var response = EvaluateScriptAsync(script).Result;
            if (!response.Success)
                Report("ScriptError", response.Message);
        }

        /// <summary>
        /// Runs the script in the current page at once; the task is already complete.
        /// </summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            try
            {
                lock (scriptLock)
                {
                    if (page == null)
                        page = NewPage();
                    var value = page.Execute(script).GetCompletionValue().ToObject();
                    return Task.FromResult(new JavascriptResponse { Success = true, Result = value });
                }
            }
            catch (Exception e)
            {
                return Task.FromResult(new JavascriptResponse { Message = e.Message });
            }
        }

        public void WasResized()
        {
            Report("WasResized", owner.Size.Width, owner.Size.Height);
            Paint();
        }

        /// <summary>
        /// Paints a blank (white) frame of the view's size and hands it to the owner.
        /// </summary>
        private void Paint()
        {
            var size = owner.Size;
            if (bitmap == null)
                bitmap = owner.BitmapFactory.CreateBitmap(false, 1.0);
            var buffer = new byte[size.Width * size.Height * 4];
            for (var i = 0; i < buffer.Length; i++)
                buffer[i] = 255;
            bitmap.SetFrame(size.Width, size.Height, buffer);
            owner.OnPaint(bitmap);
        }

        public void SendKeyEvent(string type, int keyCode) { Report("SendKeyEvent", type, keyCode); }
        public void SendMouseMoveEvent(int x, int y) { Report("SendMouseMoveEvent", x, y); }
        public void SendMouseClickEvent(int x, int y, bool mouseUp) { Report("SendMouseClickEvent", x, y, mouseUp ? "up" : "down"); }
        public void SendMouseWheelEvent(int x, int y, int deltaX, int deltaY) { Report("SendMouseWheelEvent", x, y, deltaX, deltaY); }
        public void SendFocusEvent(bool focus) { Report("SendFocusEvent", focus); }
        public void WasHidden(bool hidden) { Report("WasHidden", hidden); }
        public void ShowDevTools() { Report("ShowDevTools"); }
        public void Undo() { Report("Undo"); }
        public void Redo() { Report("Redo"); }
        public void Cut() { Report("Cut"); }
        public void Copy() { Report("Copy"); }
        public void Paste() { Report("Paste"); }
        public void Delete() { Report("Delete"); }
        public void SelectAll() { Report("SelectAll"); }

        private static void Report(string call, params object[] values)
        {
            Console.Error.WriteLine("[browser host] " + call + "(" + string.Join(", ", values) + ")");
        }

        /// <summary>
        /// document.body: no layout, so its scroll sizes are the view's size.
        /// </summary>
        public class PageBody
        {
            private readonly IWebBrowser owner;

            public PageBody(IWebBrowser owner)
            {
                this.owner = owner;
            }

            public int scrollLeft { get; set; }
            public int scrollTop { get; set; }
            public int scrollWidth { get { return owner.Size.Width; } }
            public int scrollHeight { get { return owner.Size.Height; } }
        }
    }
}
