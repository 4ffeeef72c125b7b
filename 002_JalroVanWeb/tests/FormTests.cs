using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JalroVan.Web;
using Xunit;

public class FormTests : IDisposable
{
    /// <summary>
    /// This is a format string, with {0} filled by the port. A literal brace elsewhere would make
    /// string.Format throw. The search action is scheme-relative.
    /// </summary>
    const string Page = @"<html><body>
<div><form id=""login"" method=""post"" action=""/login?next=http://x/"">
<input type=""text"" name=""user""><input type=""password"" name=""pass""><input type=""hidden"" name=""token"" value=""a&amp;b"">
<input type=""checkbox"" name=""remember"" value=""yes"">
<input type=""radio"" name=""role"" value=""admin"" checked><input type=""radio"" name=""role"" value=""guest"">
<select name=""lang""><option value=""en"">English</option><option selected>fr</option></select>
<input type=""submit"" name=""go"" value=""Login""><input type=""submit"" name=""cancel"" value=""Cancel"">
</form></div>
<form name=""search"" action=""//127.0.0.1:{0}/search?x=1""><input name=""q""><input type=""EMAIL"" name=""mail"" value=""a@b""><textarea name=""note"">x &amp; y</textarea></form>
<div><form id=""upload"" method=""post"" enctype=""multipart/form-data"" action=""upload""><input type=""file"" name=""doc""><input name=""title""></form></div>
</body></html>";

    readonly HttpListener listener = new HttpListener();
    readonly List<string> requests = new List<string>();
    readonly HttpBrowser browser = new HttpBrowser();
    readonly int port;

    public FormTests()
    {
        // Port 0 lets the system pick a free port. The probe is stopped so the HttpListener can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint) probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // A background thread does not keep the test process alive after the tests end.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    // Records each request as "METHOD url | cookie | content type | body" and answers the page at "/", setting a cookie.
    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContext throws once Dispose closes the listener, and that ends the loop.
            try { context = listener.GetContext(); } catch (Exception) { return; }
            var request = context.Request;
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            // The server thread adds to the list and the test thread reads it through Last, so
            // both lock it.
            lock (requests)
                requests.Add(request.HttpMethod + " " + request.Url.PathAndQuery + " | " + request.Headers["Cookie"] + " | " + request.ContentType + " | " + body);
            var isPage = request.Url.AbsolutePath == "/";
            // Only the page sets the cookie. The tests then expect sid=42 on the requests that
            // follow.
            if (isPage)
                context.Response.AppendHeader("Set-Cookie", "sid=42; Path=/");
            var answer = Encoding.UTF8.GetBytes(isPage ? string.Format(Page, port) : "<p>done</p>");
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        listener.Close();
    }

    Webpage Load()
    {
        return browser.Navigate(new Uri("http://127.0.0.1:" + port + "/"), null, WebFormMethod.Get).Page;
    }

    string Last
    {
        // This is the most recent request. It throws if none has been recorded yet.
        get { lock (requests) return requests[requests.Count - 1]; }
    }

    [Fact]
    public void LoadsPageAndFindsItsForms()
    {
        var forms = Load().Forms;
        Assert.Equal(3, forms.Count);
        // Forms can be found by position and by id or name.
        Assert.Same(forms[1], forms["search"]);
        Assert.Equal(WebFormMethod.Post, forms["login"].Method);
        Assert.Equal(WebFormEncodingType.Multipart, forms["upload"].EncodingType);
        Assert.Equal("a&b", forms[0].Query["token"]);
        // A name the form does not hold gives null.
        Assert.Null(forms[0].Query["q"]);
        // An option without a value sends its text, and the selected option wins.
        Assert.Equal("fr", forms[0].Query["lang"]);
        // An upper-case type still counts as a field, and a textarea counts too.
        Assert.Equal(new[] { "q", "mail", "note" }, forms[1].Query.AllKeys);
        // The file input is not among the keys until a path is set on it.
        Assert.Equal(new[] { "title" }, forms[2].Query.AllKeys);
    }

    [Fact]
    public void ActionsResolveAsInABrowser()
    {
        var forms = Load().Forms;
        // An absolute path resolves against the page's origin and keeps its own query.
        Assert.Equal("http://127.0.0.1:" + port + "/login?next=http://x/", forms[0].Action.AbsoluteUri);
        // A scheme-relative action takes the page's scheme, http.
        Assert.Equal("http://127.0.0.1:" + port + "/search?x=1", forms[1].Action.AbsoluteUri);
        // A relative action resolves against "/", which gives "/upload".
        Assert.Equal("http://127.0.0.1:" + port + "/upload", forms[2].Action.AbsoluteUri);
    }

    [Fact]
    public void GetSubmitPutsTheFieldsInTheUrl()
    {
        var search = Load().Forms["search"];
        search.Query["q"] = "a b&c";
        search.Submit();
        // The fields replace the action's x=1. Space becomes +, & becomes %26 and @ becomes %40.
        // The entity in "x &amp; y" is decoded before encoding, giving x+%26+y.
        Assert.StartsWith("GET /search?q=a+b%26c&mail=a%40b&note=x+%26+y | sid=42", Last);
        Assert.Contains("done", browser.Response.Page.Html);
        Assert.Equal(HttpStatusCode.OK, browser.Response.StatusCode);
    }

    [Fact]
    public void PostSubmitSendsTheFieldsAndTheNamedButton()
    {
        var login = Load().Forms["login"];
        login.Query["user"] = "bob";
        login.Query["pass"] = "s3cret";
        login.Submit("Cancel");
        // Only the button whose value is given is sent. The unchecked box is left out, and the
        // action's query stays in the URL of a POST.
        Assert.Equal("POST /login?next=http://x/ | sid=42 | application/x-www-form-urlencoded | user=bob&pass=s3cret&token=a%26b&role=admin&lang=fr&cancel=Cancel", Last);
    }

    [Fact]
    public void MarkedCheckBoxAndRadioButtonAreSent()
    {
        var login = Load().Forms["login"];
        Assert.True(login.MarkCheckBox("remember"));
        Assert.True(login.MarkRadioButton("role", "guest"));
        // An unknown value gives false and leaves the earlier mark in place.
        Assert.False(login.MarkRadioButton("role", "nobody"));
        Assert.True(login.MarkRadioButton(0, 1));
        login.Submit();
        // With no button named, the first submit button is sent. Empty text fields are still sent,
        // with no value.
        Assert.EndsWith("| user=&pass=&token=a%26b&remember=yes&role=guest&lang=fr&go=Login", Last);
    }

    [Fact]
    public void MultipartPostSendsTheFileWithItsBytes()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        File.WriteAllText(path, "file body");
        var upload = Load().Forms["upload"];
        upload.Query["title"] = "report";
        upload.Query["doc"] = path;
        upload.Submit();
        // Deleting the file here works because Submit has already read its bytes.
        File.Delete(path);
        var last = Last;
        Assert.StartsWith("POST /upload | sid=42 | multipart/form-data; boundary=", last);
        Assert.Contains("name=\"title\"\r\n\r\nreport\r\n", last);
        Assert.Contains("name=\"doc\"; filename=\"" + Path.GetFileName(path) + "\"\r\nContent-Type: text/plain\r\n\r\nfile body\r\n", last);
    }

    [Fact]
    public void CookieFromTheFirstResponseIsSentOnTheNext()
    {
        Load();
        Assert.Equal("42", browser.Response.Cookies["sid"].Value);
        // The first request carries no cookie, so the field between the bars is empty. Each test
        // has its own browser.
        Assert.StartsWith("GET / |  |", Last);
        Load();
        Assert.StartsWith("GET / | sid=42 |", Last);
    }
}
