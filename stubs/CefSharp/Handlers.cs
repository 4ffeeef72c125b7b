// Stand-in for CefSharp (see Cef.cs): the interfaces through which the stand-in browser calls the
// browser that owns it and that browser's handlers.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Net;
using CefSharp.Internals;

namespace CefSharp
{
    /// <summary>
    /// The browser that owns a BrowserHost, as the host sees it.
    /// </summary>
    public interface IWebBrowser
    {
        Size Size { get; }
        IBitmapFactory BitmapFactory { get; }
        IRenderProcessMessageHandler RenderProcessMessageHandler { get; }
        IJsDialogHandler JsDialogHandler { get; }
        IFocusHandler FocusHandler { get; }
        IRequestHandler RequestHandler { get; }
        void OnPaint(BitmapInfo bitmap);
        void OnLoadingStateChange(bool isLoading);
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
        void ExecuteJavaScriptAsync(string script);
    }

    public interface IDomNode
    {
    }

    public interface IRenderProcessMessageHandler
    {
        void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node);
    }

    public enum CefJsDialogType { Alert, Confirm, Prompt }

    public interface IJsDialogCallback : IDisposable
    {
        void Continue(bool success);
    }

    public interface IJsDialogHandler
    {
        bool OnJSDialog(IWebBrowser browserControl, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage);
    }

    public enum CefFocusSource { FocusSourceNavigation, FocusSourceSystem }

    public interface IFocusHandler
    {
        bool OnSetFocus(CefFocusSource source);
        void OnGotFocus();
    }

    public interface IFileDialogCallback
    {
        void Continue(List<string> filePaths);
    }

    public interface IDialogHandler
    {
        bool OnFileDialog(IWebBrowser browserControl, string title, IFileDialogCallback callback);
    }

    public enum ResourceType { MainFrame, Stylesheet, Script, Image }

    public class Request
    {
        public Request(string url, ResourceType resourceType)
        {
            Url = url;
            ResourceType = resourceType;
        }

        public string Url { get; private set; }
        public ResourceType ResourceType { get; private set; }
        public string ReferrerUrl { get; set; }
        public NameValueCollection Headers { get; } = new NameValueCollection();
    }

    public interface IAuthCallback
    {
        void Continue(string username, string password);
    }

    public interface IRequestHandler
    {
        /// <summary>
        /// Sets the request's headers and referrer; false cancels it.
        /// </summary>
        bool OnBeforeResourceLoad(IWebBrowser browserControl, Request request);

        /// <summary>
        /// Answers a 401 (or a proxy's 407) through the callback; false gives up.
        /// </summary>
        bool GetAuthCredentials(IWebBrowser browserControl, bool isProxy, string host, IAuthCallback callback);
    }

    internal class Callback : IJsDialogCallback, IAuthCallback
    {
        public bool Success { get; private set; }
        public NetworkCredential Credentials { get; private set; }

        public void Continue(bool success)
        {
            Success = success;
        }

        public void Continue(string username, string password)
        {
            Credentials = new NetworkCredential(username, password);
        }

        public void Dispose()
        {
        }
    }
}

namespace CefSharp.Internals
{
    /// <summary>
    /// One frame of a browser's view, as a BitmapFactory makes it.
    /// </summary>
    public abstract class BitmapInfo
    {
        public bool IsPopup { get; set; }
        public object BitmapLock { get; set; }

        /// <summary>
        /// Takes a frame: width x height pixels of four bytes each (BGRA).
        /// </summary>
        public abstract void SetFrame(int width, int height, byte[] buffer);
    }

    public interface IBitmapFactory
    {
        BitmapInfo CreateBitmap(bool isPopup, double dpiScale);
    }
}
