// Stand-in for CefSharp and Chromium, which no registry serves and which do not run here: the types
// and calls that ElveDex makes. Cef keeps the settings and the cookies of every browser.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CefSharp
{
    public static class Cef
    {
        internal static readonly CookieManager Cookies = new CookieManager();

        public static bool IsInitialized { get; private set; }

        public static CefSettings Settings { get; private set; }

        public static bool Initialize(CefSettings settings, bool performDependencyCheck, bool shutdownOnProcessExit)
        {
            Settings = settings;
            IsInitialized = true;
            return true;
        }

        public static ICookieManager GetGlobalCookieManager()
        {
            return Cookies;
        }
    }

    public class CefSettings
    {
        public string LocalesDirPath { get; set; }
        public string UserAgent { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class CefSharpSettings
    {
        public static bool WcfEnabled { get; set; }
    }

    public enum CefState { Default, Enabled, Disabled }

    public class BrowserSettings
    {
        public CefState Databases { get; set; }
        public CefState LocalStorage { get; set; }
    }

    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
    }

    public interface ICookieVisitor
    {
        bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie);
    }

    public interface ICookieManager
    {
        Task<int> DeleteCookiesAsync(string url, string name);
        bool VisitAllCookies(ICookieVisitor visitor);
    }

    /// <summary>
    /// Keeps the cookies that responses set, and the addresses they came from to find them again.
    /// </summary>
    internal class CookieManager : ICookieManager
    {
        private readonly HashSet<Uri> addresses = new HashSet<Uri>();

        public CookieContainer Container { get; private set; } = new CookieContainer();

        public void Remember(Uri address)
        {
            lock (addresses)
                addresses.Add(new Uri(address.GetLeftPart(UriPartial.Path)));
        }

        /// <summary>
        /// Deletes every cookie: the calls here name no address or cookie.
        /// </summary>
        public Task<int> DeleteCookiesAsync(string url, string name)
        {
            var count = All().Count;
            Container = new CookieContainer();
            return Task.FromResult(count);
        }

        /// <summary>
        /// Visits each cookie at once; false when there is none to visit.
        /// </summary>
        public bool VisitAllCookies(ICookieVisitor visitor)
        {
            var cookies = All();
            for (var i = 0; i < cookies.Count; i++)
            {
                var delete = false;
                var cookie = new Cookie { Name = cookies[i].Name, Value = cookies[i].Value, Domain = cookies[i].Domain, Path = cookies[i].Path };
                var goOn = visitor.Visit(cookie, i, cookies.Count, ref delete);
                if (delete)
                    cookies[i].Expired = true;
                if (!goOn)
                    break;
            }
            return cookies.Count > 0;
        }

        private List<System.Net.Cookie> All()
        {
            lock (addresses)
                return addresses.SelectMany(address => Container.GetCookies(address).Cast<System.Net.Cookie>())
                    .GroupBy(cookie => cookie.Domain + cookie.Path + "\n" + cookie.Name).Select(same => same.First()).ToList();
        }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }
}
