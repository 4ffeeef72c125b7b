using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace JalroVan.Web
{
    /// <summary>
    /// Sends a page's requests through HttpWebRequest, keeping one CookieContainer across them.
    /// </summary>
    public class HttpBrowser
    {
        private readonly CookieContainer cookies = new CookieContainer();

        /// <summary>
        /// The page the browser is on: the address of the last response, after redirects.
        /// </summary>
        public Uri Url { get; private set; }

        /// <summary>
        /// The response to the last request, a form's submit included.
        /// </summary>
        public ResponseInfo Response { get; private set; }

        /// <summary>
        /// GET puts the query in place of the URL's own query (a null query keeps the URL as it
        /// is); POST sends it url-encoded.
        /// </summary>
        public ResponseInfo Navigate(Uri url, NameValueCollection query, WebFormMethod method)
        {
            var data = query == null ? string.Empty : string.Join("&", Pairs(query).Select(pair =>
                WebUtility.UrlEncode(pair.Key) + "=" + WebUtility.UrlEncode(pair.Value)));
            if (method == WebFormMethod.Post)
            {
                return Send(url, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(data));
            }
            return Send(query == null ? url : new UriBuilder(url) { Query = data }.Uri, null, null);
        }

        /// <summary>
        /// Sends multipart/form-data: each field, then each file as a file part with its name, its
        /// type by extension and the bytes read from its path.
        /// </summary>
        public ResponseInfo MultipartPost(Uri url, NameValueCollection query, List<WebFormFile> files)
        {
            var boundary = "----JalroVanWebBoundary" + Guid.NewGuid().ToString("N");
            using (var body = new MemoryStream())
            {
                foreach (var pair in Pairs(query))
                {
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + pair.Key + "\"\r\n\r\n" + pair.Value + "\r\n");
                }
                foreach (var file in files)
                {
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + file.Name + "\"; filename=\"" +
                                Path.GetFileName(file.Path) + "\"\r\nContent-Type: " + MimeMapping.GetMimeMapping(file.Path) + "\r\n\r\n");
                    var bytes = File.ReadAllBytes(file.Path);
                    body.Write(bytes, 0, bytes.Length);
                    Write(body, "\r\n");
                }
                Write(body, "--" + boundary + "--\r\n");
                return Send(url, "multipart/form-data; boundary=" + boundary, body.ToArray());
            }
        }

        private static IEnumerable<KeyValuePair<string, string>> Pairs(NameValueCollection query)
        {
            return query.AllKeys.SelectMany(key => query.GetValues(key).Select(value => new KeyValuePair<string, string>(key, value)));
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A GET when body is null, else a POST of body. An error status still gives its page.
        /// </summary>
        private ResponseInfo Send(Uri url, string contentType, byte[] body)
        {
            var request = (HttpWebRequest) WebRequest.Create(url);
            request.CookieContainer = cookies;
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = contentType;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse) request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                response = (HttpWebResponse) e.Response;
            }
            Response = new ResponseInfo(response, this);
            Url = Response.ResponseUrl;
            return Response;
        }
    }
}
