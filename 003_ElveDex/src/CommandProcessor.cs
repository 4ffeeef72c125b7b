/*
 * Dispatches named commands to a ChromiumWebBrowser through a switch on Command.Name, and most
 * cases are guarded so that a null browser turns them into no-ops. Per-browser commands read their
 * argument from Parameters[1] onward, while global ones such as credentials and log level read
 * Parameters[0]. A full-page capture enlarges the browser to the document's scroll size, saves the
 * previous size in browser.oldSize and sends the last render. A later script containing one of
 * several marker substrings restores that size and the scroll position. Scripts with results go
 * through a static delegate attached via OnEvaluateJs, and start initializes CEF once and opens
 * the first browser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CefSharp;
using ProcessMessaging;
using System.Threading;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Drawing.Imaging;

using Emgu.CV;
using Emgu.CV.CvEnum;

namespace ElveDex
{
    class CommandProcessor
    {
        /// <summary>
        /// Serializes appends to the temporary log file across threads in LogMsg.
        /// </summary>
        static object _mutex = new object();

        /// <summary>
        /// Signature of the handler that evaluates a script in a browser and returns its response.
        /// </summary>
        public delegate JavascriptResponse EvaluateJS(ChromiumWebBrowser browser, string script);

        /// <summary>
        /// Multicast target of OnEvaluateJs. It stays null until a handler is attached, and until
        /// then ExecuteJSWithResult returns null; with several handlers, only the last one's return
        /// value comes back.
        /// </summary>
        private static EvaluateJS evaluateJS = null;
        private static Size oldSizeForImageCount = new Size(1, 1);

        /// <summary>
        /// Exposes evaluateJS as a static event whose add and remove accessors combine handlers
        /// into, and remove them from, that delegate.
        /// </summary>
        public static event EvaluateJS OnEvaluateJs
        {
            add { evaluateJS += value; }
            remove { evaluateJS -= value; }
        }

        /// <summary>
        /// Runs on the caller's thread and can block, since script commands wait for page load and
        /// capture sleeps. Unknown names are logged and otherwise ignored, and empty cases such as
        /// set_zoom are accepted silently so they do not reach that log.
        /// </summary>
        public static void ProcessCommand(Command c, ChromiumWebBrowser browser)
        {
            switch (c.Name)
            {
                case "show_dev_tools":
                    browser.ShowDevTools();
                    break;
                case "get_full_browser_image":
                    try
                    {
                        // The capture task is not awaited. Its part up to the first await (the
                        // page-load wait and any widening) runs here, and a faulted task is only
                        // logged by the continuation, using the base exception's message.
                        GetFullBrowserImage(c, browser).ContinueWith(t => Program.LogText("error while trying to get browser image: " + t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
                    }catch (Exception ee)
                    {
                        Program.LogText("error while trying to get browser image: " + ee.Message);
                        throw;
                    }
                    break;
                case "set_browser_full_height":
                    break;
                case "reset_browser_height":
                    // Skipped while an image search is in progress, so the enlarged size stays in
                    // place until the search's own marker script restores it.
                    if (browser != null && !browser.FindingImage)
                        browser.ResetBrowserHeight();
                    break;
                case "add_webview":
                    // ByPassWebView suppresses exactly one add_webview: the flag is cleared on
                    // that command, and the next one creates a browser again.
                    if (!Program.ByPassWebView)
                        Program.CreateNewBrowser();
                    else
                        Program.ByPassWebView = false;
                    break;
                case "remove_webview":
                    Program.RemoveBrowser(Convert.ToInt32(c.Parameters[0]));
                    break;
                case "load_html":
                    if (browser != null)
                        browser.LoadHtml(c.Parameters[1], "http://rendering/");
                    break;
                case "clear_cookies":
                    // Not awaited, so the command returns before deletion completes.
                    Cef.GetGlobalCookieManager().DeleteCookiesAsync("", "");
                    break;
                case "focus":
                    if (browser != null)
                        browser.Focus = true;
                    break;
                case "unfocus":
                    if (browser != null)
                        browser.Focus = false;
                    break;
                case "set_header":
                    if (browser != null)
                    {
                        // The header map is created lazily, and setting the same name again
                        // overwrites its value; reset_headers drops the whole map, so the next
                        // set_header starts empty.
                        if (browser.ReplacementHeaders == null)
                            browser.ReplacementHeaders = new Dictionary<string, string>();
                        browser.ReplacementHeaders[c.Parameters[1]] = c.Parameters[2];
                    }
                    break;
                case "reset_headers":
                    if (browser != null) browser.ReplacementHeaders = null;
                    break;
                case "set_zoom":
                    break;
                case "set_referrer":
                    if (browser != null)
                        browser.Referrer = c.Parameters[1];
                    break;
                case "set_visible":
                    if (browser != null)
                        browser.Visible = Boolean.Parse(c.Parameters[1]);
                    break;
                case "set_allow_css":
                    if (browser != null)
                        browser.AllowCss = Boolean.Parse(c.Parameters[1]);
                    break;
                case "set_allow_javascript":
                    if (browser != null)
                        browser.AllowJavascript = Boolean.Parse(c.Parameters[1]);
                    break;
                case "set_allow_images":
                    if (browser != null)
                        browser.AllowImages = Boolean.Parse(c.Parameters[1]);
                    break;
                case "set_allow_popups":
                    if (browser != null)
                        browser.AllowPopups = c.Parameters[1];
                    break;
                case "get_cookies":
                    // Blocks until the visitor reports all cookies, but only when the visit was
                    // started. The reply joins each pair as name=value followed by "; ", so
                    // cookies a=1 and b=2 give "a=1; b=2; ", and no cookies give an empty string.
                    CookieMonster mon = new CookieMonster();
                    if (Cef.GetGlobalCookieManager().VisitAllCookies(mon))
                        mon.WaitForAllCookies();
                    StringBuilder sbTemp = new StringBuilder();
                    foreach (Tuple<string, string> item in mon.NamesValues)
                        sbTemp.Append(item.Item1 + "=" + item.Item2 + "; ");
                    Program.AddCommand("cookies_received", sbTemp.ToString());
                    break;
                case "close_page":
                    break;
                case "choose_file":
                    if (browser != null)
                        browser.FileResponseEvent.Set();
                    break;
                case "set_download_file":
                    if (browser != null)
                        browser.FileResponse = c.Parameters[1];
                    break;
                case "set_proxy_credentials":
                    // Stored statically on ChromiumWebBrowser, so these credentials are shared by
                    // every browser instance rather than the one addressed.
                    ChromiumWebBrowser.ProxyUsername = c.Parameters[0];
                    ChromiumWebBrowser.ProxyPassword = c.Parameters[1];
                    break;
                case "set_website_credentials":
                    ChromiumWebBrowser.WebsiteUsername = c.Parameters[0];
                    ChromiumWebBrowser.WebsitePassword = c.Parameters[1];
                    break;
                case "set_log_level":
                    // Only the value "off" changes anything; other values leave LOGGING_ENABLED as
                    // it is and never turn it back on.
                    if (c.Parameters[0] == "off")
                        Program.LOGGING_ENABLED = false;
                    break;
                case "set_browser_property":
                    break;
                case "select_popup_item":
                    break;
                case "go_to_history_offset":
                    if (browser != null)
                    {
                        // Only the value 1 goes forward; any other number, such as -1, 0 or 2,
                        // goes back one entry.
                        if (Convert.ToInt32(c.Parameters[1]) == 1)
                            browser.Forward();
                        else
                            browser.Back();
                    }
                    break;
                case "keepalive":
                    // Replaces Program._watch with a new running stopwatch, restarting its elapsed
                    // time from zero.
                    Program._watch = Stopwatch.StartNew();
                    break;
                // Key
                case "key_press":
                case "key_down":
                case "key_up":
                    OnKeyEvent(browser, c);
                    break;
                // Mouse
                case "mouse_wheel":
                    OnMouseWheelEvent(browser, c);
                    break;
                case "mouse_up":
                case "mouse_down":
                    OnMouseClickEvent(browser, c);
                    break;
                case "mouse_move":
                    OnMouseMoveEvent(browser, c);
                    break;
                // Navigation
                case "refresh":
                    if (browser != null)
                        browser.Reload();
                    break;
                case "stop":
                    if (browser != null)
                        browser.Stop();
                    break;
                case "navigate":
                    if (browser != null)
                        browser.Load(c.Parameters[1]);
                    break;
                // Window Stuff
                case "resize":
                    OnResize(browser, c);
                    break;
                // Edit
                case "undo":
                    if (browser != null)
                        browser.Undo();
                    break;
                case "redo":
                    if (browser != null)
                        browser.Redo();
                    break;
                case "cut":
                    if (browser != null)
                        browser.Cut();
                    break;
                case "copy":
                    if (browser != null)
                        browser.Copy();
                    break;
                case "paste":
                    if (browser != null)
                        browser.Paste();
                    break;
                case "delete":
                    if (browser != null)
                        browser.Delete();
                    break;
                case "select_all":
                    if (browser != null)
                        browser.SelectAll();
                    break;
                // Misc
                case "start":
                    OnStartCommand(c);
                    break;
                case "execute_javascript":
                    if (browser != null)
                    {
                        // Waits for loading first, then lets checkIfHasToResetSize restore any
                        // enlarged capture size before the script runs.
                        WaitForPageLoaded(browser);
                        checkIfHasToResetSize(c.Parameters[1], browser);
                        browser.ExecuteScriptAsync(c.Parameters[1]);
                    }
                    break;
                case "execute_javascript_with_result":
                    if (browser != null)
                    {
                        // Same order as execute_javascript; the response from ExecuteJSWithResult
                        // is not used here.
                        WaitForPageLoaded(browser);
                        checkIfHasToResetSize(c.Parameters[1], browser);
                        ExecuteJSWithResult(browser, c.Parameters[1]);
                    }
                    break;
                case "kill":
                    Program.CleanUp();
                    break;
                default:
                    Program.LogText("IN DEFAULT: UNIMPLEMENTED: " + c.Name);
                    break;
            }
        }

        /// <summary>
        /// Delegates to the attached evaluateJS handler, returning null when the browser is null or
        /// no handler is attached.
        /// </summary>
        public static JavascriptResponse ExecuteJSWithResult(ChromiumWebBrowser browser, string script)
        {
            if (browser != null && evaluateJS != null)
            {
                return evaluateJS(browser, script);
            }
            return null;
        }

        /// <summary>
        /// Called before each script command. A script containing ___IMAGE___ starts an image
        /// search, and one containing any of the four listed substrings ends it by restoring the
        /// size saved in oldSize and the saved scroll offset. The restore runs only when
        /// oldSize.Width is positive, since (-1, -1) marks that no size is saved.
        /// </summary>
        private static void checkIfHasToResetSize(string script, ChromiumWebBrowser browser)
        {
            // Pauses this thread 200 ms whenever a search is already in progress.
            if (browser.FindingImage)
                Thread.Sleep(200);

            if (script.Contains("___IMAGE___"))
            {
                browser.FindingImage = true;
            }

            if ((script.Contains("uscript.clearChosen") || script.Contains("continueClick") || script.Contains("document.body.scrollLeft;") || script.Contains("foundImageFailed")) && browser.oldSize.Width > 0)
            {
                browser.Size = browser.oldSize;
                // A negative saved scroll coordinate skips the scroll call.
                if (browser.OldScrollX >= 0 && browser.OldScrollY >= 0)
                {
                    ExecuteJSWithResult(browser, "window.scroll(" + browser.OldScrollX + ", " + browser.OldScrollY + ");");
                }
                browser.RenderingPaused = false;
                browser.SaveRender = false;
                browser.FindingImage = false;
                // Resets oldSize to the (-1, -1) sentinel, so a second marker script does nothing
                // until a new capture saves a size.
                browser.oldSize = new Size(-1, -1);
            }
        }

        /// <summary>
        /// Resizes the browser to the whole document so that one render holds the full page. The
        /// script returns four numbers joined by "|": scroll left, scroll top, scroll width and
        /// scroll height. For "0|120|1280|3400" the browser becomes 1280 x 3401, and the task
        /// result is the size before resizing.
        /// </summary>
        private static Task<Size> SetBrowserFullSize(ChromiumWebBrowser browser)
        {
            Size oldSize = browser.Size;
            var tcs = new TaskCompletionSource<Size>();
            string script = "(function(){ return document.body.scrollLeft +'|'+ document.body.scrollTop +'|'+ document.body.scrollWidth + '|'+ document.body.scrollHeight;})();";
            browser.EvaluateScriptAsync(script).ContinueWith(s =>
            {
                if (s.IsFaulted)
                {
                    // A failed evaluation faults the returned task, and the outer continuation
                    // also forwards exceptions thrown while parsing the result, such as from a
                    // non-numeric part.
                    tcs.TrySetException(s.Exception);
                }
                else
                {
                    string[] values = s.Result.Result.ToString().Split('|');
                    int sx = Convert.ToInt32(values[0]);
                    int sy = Convert.ToInt32(values[1]);

                    int x = Convert.ToInt32(values[2]);
                    int y = Convert.ToInt32(values[3]);

                    // oldSize receives the pre-resize size so that checkIfHasToResetSize can later
                    // put it back.
                    browser.SaveRender = true;
                    browser.oldSize = browser.Size;
                    browser.Size = new Size(x, y + 1);
                    tcs.TrySetResult(oldSize);
                }

            }).ContinueWith(t => tcs.TrySetException(t.Exception.InnerExceptions), TaskContinuationOptions.OnlyOnFaulted);
            return tcs.Task;
        }

        /// <summary>
        /// Captures the full page and sends it as image_received. When a search is running and the
        /// browser is narrower than 1024, the width is first raised to 1024, and after the resize
        /// oldSize is overwritten with the original size. For example, 800 x 600 widens to 1024 x
        /// 600, which SetBrowserFullSize would save, but the later restore returns to 800 x 600.
        /// </summary>
        private static async Task GetFullBrowserImage(Command c, ChromiumWebBrowser browser)
        {
            WaitForPageLoaded(browser);
            bool hasToBackupSize = false;
            Size oldBackupSize = new Size(-1, -1);

            if (browser.Size.Width < 1024 && browser.FindingImage)
            {
                oldBackupSize = browser.Size;
                browser.Size = new Size(1024, oldBackupSize.Height);
                hasToBackupSize = true;
                Thread.Sleep(100);
            }

            Size fullSize = await SetBrowserFullSize(browser);

            if (hasToBackupSize)
            {
                browser.oldSize = oldBackupSize;
                hasToBackupSize = false;
            }

            // Gives the browser one second to paint at the new size. The buffer is cloned so later
            // paints cannot change the bytes being sent, and the dimensions come from
            // LastRenderSize rather than fullSize.
            Thread.Sleep(1000);
            byte[] raster = (byte[])browser.LastRender.Clone();

            Program.AddBrowserDataCommand("image_received", browser, raster, browser.LastRenderSize.Width, browser.LastRenderSize.Height);

            // Outside a search the height is reset right away; during a search it stays enlarged
            // until a marker script triggers the restore.
            if (!browser.FindingImage)
                browser.ResetBrowserHeight();
        }

        /// <summary>
        /// Polls every 100 ms while the page is loading, at most Program._watchTimeout times, so a
        /// value of 50 caps the wait at about five seconds. On timeout it returns without error.
        /// </summary>
        private static void WaitForPageLoaded(ChromiumWebBrowser browser)
        {
            int i = 0;
            while (browser != null && browser.IsLoading && i < Program._watchTimeout)
            {
                Thread.Sleep(100);
                i++;
            }
        }

        /// <summary>
        /// Parameters[1] and [2] are width and height; Convert.ToInt32 throws on non-integer text
        /// such as "800.5".
        /// </summary>
        private static void OnResize(ChromiumWebBrowser browser, Command c)
        {
            if (browser != null)
            {
                int width = Convert.ToInt32(c.Parameters[1]);
                int height = Convert.ToInt32(c.Parameters[2]);
                browser.Size = new Size(width, height);
            }
        }

        /// <summary>
        /// Does nothing once CEF is initialized, so only the first start takes effect. Any failure,
        /// including a missing parameter or a flag other than true or false, is caught and logged,
        /// and the remaining setup is skipped.
        /// </summary>
        private static void OnStartCommand(Command c)
        {
            if (!Cef.IsInitialized)
            {
                try
                {
                    // Parameters[0] is persistent script text, and a line defining
                    // persistentJSisLoaded is appended to it.
                    Program.PersistentJS = c.Parameters[0] + "\n\nvar persistentJSisLoaded = true;";
                    // Needs an exact match, including tabs and line breaks, of an else block that
                    // assigns window.Cookies. When it is found, the else and its braces are
                    // removed so that the body runs unconditionally.
                    if (!String.IsNullOrEmpty(Program.PersistentJS) && Program.PersistentJS.Contains(@"else {
		var _OldCookies = window.Cookies;
		var api = window.Cookies = factory();
		api.noConflict = function () {
			window.Cookies = _OldCookies;
			return api;
		};
	}"))
                    {
                        Program.PersistentJS = Program.PersistentJS.Replace(@"else {
		var _OldCookies = window.Cookies;
		var api = window.Cookies = factory();
		api.noConflict = function () {
			window.Cookies = _OldCookies;
			return api;
		};
	}", @"
		var _OldCookies = window.Cookies;
		var api = window.Cookies = factory();
		api.noConflict = function () {
			window.Cookies = _OldCookies;
			return api;
		};
	");
                    }

                    // Parameters 3 and 7 are not read, and 2 and 8 must parse as true or false.
                    String userAgent = c.Parameters[1];
                    Boolean flash = Boolean.Parse(c.Parameters[2]);
                    String desiredLocale = c.Parameters[4];
                    String acceptLan = c.Parameters[5];
                    String proxyAddr = c.Parameters[6];
                    Boolean renderJob = Boolean.Parse(c.Parameters[8]);

                    CefSettings settings = new CefSettings();
                    settings.LocalesDirPath = ".\\locales";
                    // The user agent is set only when it differs from this fixed string; otherwise
                    // settings.UserAgent is left unset.
                    if (userAgent != "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.1 (KHTML, like Gecko) Chrome/21.0.1180.83 Safari/537.1")
                        settings.UserAgent = userAgent;
                    // Flash switches are added only when Flash is requested and a Pepper Flash
                    // path is configured.
                    if (flash && !String.IsNullOrEmpty(Program.PepperFlashPath))
                    {
                        settings.CefCommandLineArgs["enable-system-flash"] = "1";
                        settings.CefCommandLineArgs.Add("ppapi-flash-path", Program.PepperFlashPath);
                    }
                    settings.CefCommandLineArgs.Add("disable-gpu", "1");
                    settings.CefCommandLineArgs.Add("disable-gpu-compositing", "1");
                    // The value auto adds no proxy switch; any other value is passed as the proxy
                    // server.
                    if (proxyAddr != "auto")
                        settings.CefCommandLineArgs.Add("proxy-server", proxyAddr);

                    CefSharpSettings.WcfEnabled = true;
                    Cef.Initialize(settings, true, true);
                    ChromiumWebBrowser browser = Program.CreateNewBrowser();
                    // Blocks, polling every 100 ms with no limit, until the new browser is
                    // initialized, so the settings below apply to it.
                    while (!browser.IsBrowserInitialized)
                    {
                        Thread.Sleep(100);
                    }
                    browser.AllowFlash = flash;
                    browser.BrowserSettings.Databases = CefState.Enabled;
                    browser.BrowserSettings.LocalStorage = CefState.Enabled;
                }
                catch (Exception ee)
                {
                    Program.LogText("error while starting the browser: " + ee.Message);
                }
            }
        }

        /// <summary>
        /// Parameters[1] is an integer key code passed to the browser call that matches the command
        /// name.
        /// </summary>
        private static void OnKeyEvent(ChromiumWebBrowser browser, Command c)
        {
            switch (c.Name)
            {
                case "key_press":
                    if (browser != null)
                        browser.KeyPress(Convert.ToInt32(c.Parameters[1]));
                    break;
                case "key_down":
                    if (browser != null)
                        browser.KeyDown(Convert.ToInt32(c.Parameters[1]));
                    break;
                case "key_up":
                    if (browser != null)
                        browser.KeyUp(Convert.ToInt32(c.Parameters[1]));
                    break;
            }
        }

        private static void OnMouseWheelEvent(ChromiumWebBrowser browser, Command c)
        {
            // The wheel delta from Parameters[1] is passed as the last argument, with zeros for
            // the others.
            if (browser != null)
                browser.SendMouseWheelEvent(0, 0, 0, Convert.ToInt32(c.Parameters[1]));
        }

        private static void OnMouseMoveEvent(ChromiumWebBrowser browser, Command c)
        {
            if (browser != null)
            {
                // Coordinates may arrive as decimals. Converting the double to int rounds halves
                // to the nearest even number, so "12.5" gives 12 and "13.5" gives 14.
                int x = Convert.ToInt32(Convert.ToDouble(c.Parameters[1]));
                int y = Convert.ToInt32(Convert.ToDouble(c.Parameters[2]));
                browser.MousePosition = new Point(x, y);
            }
        }

        /// <summary>
        /// Only the left button state is tracked: mouse_down sets MouseLeftDown to true and
        /// mouse_up sets it to false, while other names return with nothing changed.
        /// </summary>
        private static void OnMouseClickEvent(ChromiumWebBrowser browser, Command c)
        {
            bool isDown = true;
            switch (c.Name)
            {
                case "mouse_down":
                    break;
                case "mouse_up":
                    isDown = false;
                    break;
                default:
                    return;
            }
            if (browser != null)
                browser.MouseLeftDown = isDown;
        }

        /// <summary>
        /// Appends an entry framed by two lines of ten asterisks to a file under the per-user
        /// application data folder. The time uses hhmmssfff, a 12-hour clock, so 14:05:09.123 is
        /// written as 020509123, and the lock keeps concurrent entries from interleaving.
        /// </summary>
        public static async Task LogMsg(String msg)
        {
            lock (_mutex)
            {
                String sep = String.Concat(Enumerable.Repeat("*", 10));
                String final = String.Format("\n{0}\n{1:hhmmssfff} {2}\n{3}\n", sep, DateTime.Now, msg, sep);
                String tmpLogName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalveVo Studio", "tmpLog.txt");
                File.AppendAllText(tmpLogName, final);
            }
        }

        /// <summary>
        /// Formats the command name into a log line and hands it to LogMsg without awaiting it.
        /// </summary>
        private static void LogCommand(Command c)
        {
            String param = "";

            String localCall = String.Format("Command: {0} Params: {1}", c.Name, param);

            LogMsg(localCall);
        }
    }
}
