/*
 * Reads commands from standard input on a background thread, queues each in incoming and releases
 * arrived once per command and once more at end of input. The main thread waits on arrived and
 * runs every command through CommandLoop, so the tasks a command starts finish on that thread
 * before the next command begins. Replies go to the real standard output under a lock. A timer
 * ends the process once _watch runs past its limit, and a browser's id is its index in browsers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ProcessMessaging;

namespace ElveDex
{
    /// <summary>
    /// The browser process: reads the studio's commands from standard input, one a line, and writes
    /// its own to standard output; anything else written to the console goes to standard error.
    /// </summary>
    class Program
    {
        public static bool LOGGING_ENABLED = true;

        /// <summary>
        /// start already makes the first browser, so the studio's first add_webview is skipped.
        /// </summary>
        public static bool ByPassWebView = true;

        /// <summary>
        /// Time since the last keepalive; without one for _watchTimeout tenths of a second the
        /// program ends. Page loads are waited for as long.
        /// </summary>
        public static Stopwatch _watch = Stopwatch.StartNew();
        public static int _watchTimeout = 600;

        public static string PersistentJS;
        public static string PepperFlashPath;

        private static readonly List<ChromiumWebBrowser> browsers = new List<ChromiumWebBrowser>();
        private static readonly SyncCommandList incoming = new SyncCommandList();
        private static readonly SemaphoreSlim arrived = new SemaphoreSlim(0);
        /// <summary>
        /// Captured before Main redirects Console.Out, so only Send writes here; locking it keeps
        /// two commands' lines from interleaving.
        /// </summary>
        private static TextWriter output = Console.Out;
        private static Timer watchdog;

        static void Main()
        {
            // Other code's console writes now go to standard error and cannot break the command
            // stream.
            Console.SetOut(Console.Error);
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalveVo Studio"));
            // Result blocks the calling thread until the script's result arrives.
            CommandProcessor.OnEvaluateJs += (browser, script) => browser.EvaluateScriptAsync(script).Result;
            watchdog = new Timer(_ =>
            {
                // _watchTimeout counts tenths of a second: 600 gives 60000 ms, checked once a
                // second after a one-second delay.
                if (_watch.ElapsedMilliseconds > _watchTimeout * 100L)
                    CleanUp();
            }, null, 1000, 1000);
            new Thread(() =>
            {
                Command command;
                while ((command = Command.Read(Console.In)) != null)
                {
                    incoming.Write(command);
                    arrived.Release();
                }
                // This extra release wakes the main loop with nothing queued, which is how it
                // learns input has ended.
                arrived.Release();
            }) { IsBackground = true }.Start();
            var loop = new CommandLoop();
            while (true)
            {
                arrived.Wait();
                // Each command releases once, so a wake that finds the list empty can only come
                // from the end-of-input release.
                if (!incoming.HasCommand())
                    break;
                var command = incoming.Read();
                loop.Run(() => CommandProcessor.ProcessCommand(command, BrowserNamedBy(command)));
            }
            CleanUp();
        }

        private static ChromiumWebBrowser BrowserNamedBy(Command command)
        {
            int id;
            lock (browsers)
            {
                // Parameter 0 is the browser id; a missing, non-numeric or out-of-range id gives
                // null, e.g. "3" with two browsers.
                if (command.Parameters.Length > 0 && int.TryParse(command.Parameters[0], out id) && id >= 0 && id < browsers.Count)
                    return browsers[id];
            }
            return null;
        }

        public static ChromiumWebBrowser CreateNewBrowser()
        {
            var browser = new ChromiumWebBrowser();
            lock (browsers)
                browsers.Add(browser);
            return browser;
        }

        public static void RemoveBrowser(int id)
        {
            // RemoveAt shifts the later browsers down, so their ids, which are list indexes, each
            // drop by one.
            lock (browsers)
                browsers.RemoveAt(id);
        }

        public static void AddCommand(string name, params object[] parameters)
        {
            // Invariant culture writes 1.5 as "1.5" whatever the machine's locale.
            Send(new Command(name, parameters.Select(parameter => Convert.ToString(parameter, CultureInfo.InvariantCulture)).ToArray()));
        }

        /// <summary>
        /// The browser's id comes first.
        /// </summary>
        public static void AddBrowserCommand(string name, ChromiumWebBrowser browser, object[] parameters)
        {
            AddCommand(name, new object[] { BrowserId(browser) }.Concat(parameters).ToArray());
        }

        public static void AddBrowserDataCommand(string name, ChromiumWebBrowser browser, byte[] data, int width, int height)
        {
            Send(new Command(name, BrowserId(browser).ToString(), width.ToString(), height.ToString()) { Data = data });
        }

        private static int BrowserId(ChromiumWebBrowser browser)
        {
            // IndexOf gives -1 for a browser no longer in the list, and that -1 is then sent as
            // the id.
            lock (browsers)
                return browsers.IndexOf(browser);
        }

        private static void Send(Command command)
        {
            lock (output)
                command.Write(output);
        }

        public static void LogText(string text)
        {
            if (LOGGING_ENABLED)
                CommandProcessor.LogMsg(text);
        }

        public static void CleanUp()
        {
            // Flushing under the lock lets a command being written finish before Exit ends the
            // process.
            lock (output)
                output.Flush();
            Environment.Exit(0);
        }

        /// <summary>
        /// Runs a command, then what it has started to run on this thread (the continuations of
        /// its tasks), before the next command, as a window's message loop would.
        /// </summary>
        private class CommandLoop : TaskScheduler
        {
            private readonly BlockingCollection<Task> work = new BlockingCollection<Task>();

            public void Run(Action action)
            {
                // Using this scheduler queues the task into work instead of running it, so the
                // loop below runs it.
                var command = Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, this);
                Task next;
                // Continuations that running tasks queue join work and run in this same loop;
                // anything queued after work empties waits for the next Run.
                while (work.TryTake(out next))
                    TryExecuteTask(next);
                // A failure is only logged, so one bad command does not stop the main loop.
                if (command.IsFaulted)
                    LogText("command failed: " + command.Exception.GetBaseException());
            }

            protected override void QueueTask(Task task)
            {
                work.Add(task);
            }

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                // Refusing inline execution keeps every task on the drain loop in Run.
                return false;
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                return work.ToArray();
            }
        }
    }
}
