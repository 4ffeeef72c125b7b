using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ElveDex;
using ProcessMessaging;
using Xunit;

// Drives ElveDex.exe as the studio does, against a page served on localhost.
public class ElveDexTests : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly List<string> requests = new List<string>();
    /// <summary>
    /// Each test gets a new folder, used as XDG_CONFIG_HOME so the program's log lands there.
    /// Dispose deletes it.
    /// </summary>
    readonly string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    Process process;
    readonly string page;

    public ElveDexTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        page = "http://127.0.0.1:" + ((IPEndPoint) probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(page);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        Launch();
        Send("start", "", "test agent", "false", "", "en-US", "en-US", "auto", "", "false");
        Send("navigate", "0", page);
        // Every test starts only after the first page is DOM-ready.
        Assert.Equal("dom_became_ready|0", Next());
    }

    // Records each request's path with its cookie, X-Test and Referer headers, and sets a cookie.
    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            var request = context.Request;
            lock (requests)
                requests.Add(request.Url.AbsolutePath + " cookie=" + request.Headers["Cookie"] + " x-test=" + request.Headers["X-Test"] + " referer=" + request.UrlReferrer);
            context.Response.AppendHeader("Set-Cookie", "sid=42; Path=/");
            var body = Encoding.UTF8.GetBytes("<html><body>test page</body></html>");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    // Starts the program with its application-data folder, where its log goes, in config.
    void Launch()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElveDex.exe");
        var start = new ProcessStartInfo("mono", "\"" + exe + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
        process = Process.Start(start);
        // Standard error is read and discarded so the host's reports cannot fill the pipe and
        // stall the program.
        process.ErrorDataReceived += (sender, e) => { };
        process.BeginErrorReadLine();
    }

    string Log
    {
        get { return File.ReadAllText(Path.Combine(config, "CalveVo Studio", "tmpLog.txt")); }
    }

    public void Dispose()
    {
        // A test may already have ended the process.
        if (!process.HasExited)
            process.Kill();
        listener.Close();
        Directory.Delete(config, true);
    }

    void Send(string name, params string[] parameters)
    {
        new Command(name, parameters).Write(process.StandardInput);
    }

    string Next()
    {
        var line = process.StandardOutput.ReadLineAsync();
        // The 20-second limit makes a missing reply fail the test rather than hang it.
        Assert.True(line.Wait(20000), "no command came back");
        return line.Result;
    }

    [Fact]
    public void BoundObjectMessageComesBackAsItsCommand()
    {
        Send("execute_javascript", "0", "boundObject.sendMessage('page_says', ['hi|there', document.body.scrollWidth])");
        // A '|' inside a parameter is written as "\|". 1024 is the default view width.
        Assert.Equal("page_says|hi\\|there|1024", Next());
    }

    [Fact]
    public void CookiesThatPagesSetAreReceivedAndCleared()
    {
        Send("get_cookies");
        // The cookie comes from the page load in the constructor.
        Assert.Equal("cookies_received|sid=42; ", Next());
        // clear_cookies sends no reply. The next get_cookies shows the effect.
        Send("clear_cookies");
        Send("get_cookies");
        Assert.Equal("cookies_received|", Next());
    }

    [Fact]
    public void HeaderAndReferrerReachTheNextRequestUntilReset()
    {
        Send("set_header", "0", "X-Test", "yes");
        Send("set_referrer", "0", "http://referrer.test/");
        Send("navigate", "0", page + "second");
        Assert.Equal("dom_became_ready|0", Next());
        Send("reset_headers", "0");
        Send("refresh", "0");
        Assert.Equal("dom_became_ready|0", Next());
        lock (requests)
            Assert.Equal(new[] { "/ cookie= x-test= referer=", "/second cookie=sid=42 x-test=yes referer=http://referrer.test/", "/second cookie=sid=42 x-test= referer=http://referrer.test/" }, requests);
    }

    [Fact]
    public void FullBrowserImageHasThePagesFullSizeThenTheOldSizeComesBack()
    {
        Send("resize", "0", "300", "200");
        Send("get_full_browser_image", "0");
        var image = Command.Parse(Next());
        Assert.Equal("image_received", image.Name);
        // The image is 300 wide and 201 high at 4 bytes per pixel: 300 × 201 × 4 = 241200 bytes.
        // Afterwards the page is back to 300×200.
        Assert.Equal(new[] { "0", "300", "201" }, image.Parameters);
        Assert.Equal(300 * 201 * 4, image.Data.Length);
        Send("execute_javascript", "0", "boundObject.sendMessage('size', [document.body.scrollWidth, document.body.scrollHeight])");
        Assert.Equal("size|300|200", Next());
    }

    [Fact]
    public void ImageOfAPageWithNoBodyFailsIntoTheLog()
    {
        Send("execute_javascript", "0", "document.body = null");
        // Without a body the image fails. The get_cookies reply shows the program still answers
        // and that the error went to the log.
        Send("get_full_browser_image", "0");
        Send("get_cookies");
        Assert.StartsWith("cookies_received|", Next());
        Assert.Contains("error while trying to get browser image", Log);
    }

    [Fact]
    public void FailedStartIsLogged()
    {
        process.Kill();
        Launch();
        // "not a flag" where the other tests pass "false" makes start fail, yet the program keeps
        // answering.
        Send("start", "", "test agent", "not a flag", "", "en-US", "en-US", "auto", "", "false");
        Send("get_cookies");
        Assert.Equal("cookies_received|", Next());
        Assert.Contains("error while starting the browser", Log);
    }

    [Fact]
    public void UnknownCommandIsSkippedAndKillEndsTheProgram()
    {
        // An unknown command gets no reply and processing goes on. After two add_webview calls,
        // view 1 can navigate.
        Send("no_such_command", "0");
        Send("add_webview");
        Send("add_webview");
        Send("navigate", "1", page);
        Assert.Equal("dom_became_ready|1", Next());
        Send("kill");
        Assert.True(process.WaitForExit(10000));
    }

}

public class MessagingTests
{
    [Fact]
    public void SyncCommandListGivesCommandsInTheOrderWritten()
    {
        var list = new SyncCommandList();
        list.Write(new Command("first"));
        list.Write(new Command("second"));
        // Commands come out in the order they were written.
        Assert.Equal("first", list.Read().Name);
        Assert.True(list.HasCommand());
        Assert.Equal("second", list.Read().Name);
        Assert.False(list.HasCommand());
    }

    [Fact]
    public void CommandRoundTripsThroughItsLineForm()
    {
        var command = new Command("name", "a|b", "back\\slash", "two\nlines\r", "") { Data = new byte[] { 0, 1, 255 } };
        var writer = new StringWriter();
        command.Write(writer);
        // A blank line before the command is skipped by Read.
        var read = Command.Read(new StringReader("\n" + writer));
        // The written form is one line, even with newlines and carriage returns inside the
        // parameters.
        Assert.Equal(1, writer.ToString().Split('\n').Length - 1);
        Assert.Equal(command.Name, read.Name);
        Assert.Equal(command.Parameters, read.Parameters);
        Assert.Equal(command.Data, read.Data);
    }
}
