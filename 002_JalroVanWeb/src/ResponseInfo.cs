/*
 * Captures the status line, headers, cookies and other metadata of an HttpWebResponse in read-only
 * properties and builds a Webpage from the body. The body comes either from the HTML the caller
 * passes in or, when that is null or empty, from reading the response stream. If the response is
 * null, every property keeps its default and Page stays null. The response is closed at the end of
 * construction, so every value must be read before that point.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace JalroVan.Web
{
    public class ResponseInfo
    {
        public string CharacterSet { get; private set; }
        public string ContentEncoding { get; private set; }
        public long ContentLength { get; private set; }
        public string ContentType { get; private set; }
        public CookieCollection Cookies { get; private set; }
        public WebHeaderCollection Headers { get; private set; }
        public bool IsFromCache { get; private set; }
        public bool IsMutuallyAuthenticated { get; private set; }
        public DateTime LastModified { get; private set; }
        public string Method { get; private set; }
        public Webpage Page { get; private set; }
        public Version ProtocolVersion { get; private set; }
        public Uri ResponseUrl { get; private set; }
        public string Server { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }
        public string StatusDescription { get; private set; }

        /// <summary>
        /// Passes null for the HTML, so the page is always built by reading the response stream.
        /// </summary>
        internal ResponseInfo(HttpWebResponse response, HttpBrowser browser)
            : this(response, browser, null)
        {
        }

        internal ResponseInfo(HttpWebResponse response, HttpBrowser browser, string html)
        {
            if (response != null)
            {
                CharacterSet = response.CharacterSet;
                ContentEncoding = response.ContentEncoding;
                ContentLength = response.ContentLength;
                ContentType = response.ContentType;
                Cookies = response.Cookies;
                Headers = response.Headers;
                IsFromCache = response.IsFromCache;
                try
                {
                    IsMutuallyAuthenticated = response.IsMutuallyAuthenticated;
                }
                catch (NotImplementedException)
                {
                    // Mono does not implement it; left false.
                }
                // If the response cannot supply the header and throws ProtocolViolationException,
                // LastModified keeps its default, DateTime.MinValue.
                try
                {
                    LastModified = response.LastModified;
                }
                catch (ProtocolViolationException)
                {
                    //CAN'T GET LAST MODIFIED; NOT SUPPORTED BY RESPONSE
                }
                Method = response.Method;
                ProtocolVersion = response.ProtocolVersion;
                ResponseUrl = response.ResponseUri;
                Server = response.Server;
                StatusCode = response.StatusCode;
                StatusDescription = response.StatusDescription;
                // An empty string counts as no HTML, so passing "" still reads the body from the
                // stream.
                if (string.IsNullOrEmpty(html))
                {
                    using (Stream dataStream = response.GetResponseStream())
                    {
                        // Uses the charset the response reports, trimmed. A missing or blank
                        // charset falls back to utf-8. A name that Encoding.GetEncoding does not
                        // recognise throws, and the exception leaves the constructor.
                        var encoding = (response.CharacterSet ?? string.Empty).Trim();
                        if (encoding.Length == 0)
                        {
                            encoding = "utf-8";
                        }
                        using (var reader = new StreamReader(dataStream, Encoding.GetEncoding(encoding)))
                        {
                            // The page gets ResponseUrl, the address that actually answered, which
                            // its forms use to resolve relative actions.
                            Page = new Webpage(reader.ReadToEnd(), browser, ResponseUrl);
                        }
                    }
                }
                else
                {
                    Page = new Webpage(html, browser, ResponseUrl);
                }

                // Runs only after the body has been read, because closing releases the stream that
                // the page text comes from.
                response.Close();
            }
        }
    }
}
