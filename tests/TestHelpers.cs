/*
 * Helpers for the tests: finding the solution root, making temporary folders, running the stub
 * update server on a local port until disposed, and a single-thread synchronization context that
 * runs posted work in turn. The server constructor only returns once its port accepts connections,
 * so a test can send requests straight away.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace launcherUpdate.Tests
{
    static class Paths
    {
        public static readonly string Root = findRoot();

        static string findRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "launcherUpdate.slnx")))
            {
                // Trimming the trailing separator keeps GetDirectoryName from returning the same
                // folder, which would loop forever.
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return folder;
        }

        public static string NewFolder()
        {
            // The GUID in N format is 32 hex digits with no dashes, so parallel or repeated runs
            // never share a folder.
            string folder = Path.Combine(Path.GetTempPath(), "launcherUpdate.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // The first connect that succeeds ends the wait; each refused connect waits
                    // 100 ms, and after 100 tries, about ten seconds, a TimeoutException is
                    // thrown.
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("nothing listens on " + port);
        }
    }

    /// <summary>
    /// The stub update server of stubs/UpdateServer, serving a folder on 127.0.0.1.
    /// </summary>
    sealed class StubServer : IDisposable
    {
        readonly Process process;
        public readonly string BaseUrl;

        public StubServer(string folder, int port)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            // The log goes to the parent of the served folder, as server-<port>.log.
            string log = Path.Combine(folder, "..", "server-" + port + ".log");
            string exe = Path.Combine(Paths.Root, "stubs", "UpdateServer", "bin", "Debug", "net48", "UpdateServer.exe");
            process = Process.Start("mono", "\"" + exe + "\" \"" + folder + "\" " + port + " \"" + log + "\"");
            Paths.WaitForPort(port);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// One thread that runs what is posted to it in turn, as FormUpdater's UI thread runs
    /// DownloadClass and the events that WebClientEx posts back to it.
    /// </summary>
    sealed class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public override void Post(SendOrPostCallback callback, object state)
        {
            // Posted work is only queued; it runs on the thread inside Run, in the order it was
            // posted.
            queue.Add(() => callback(state));
        }

        /// <summary>
        /// Runs start on the thread, then what is posted, until done() holds and nothing more is
        /// posted for half a second, or until the time runs out.
        /// </summary>
        public static void Run(Action start, Func<bool> done, int seconds)
        {
            UiThread context = new UiThread();
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(context);
                DateTime end = DateTime.Now.AddSeconds(seconds);
                Action next = start;
                try
                {
                    while (next != null)
                    {
                        next();
                        // Waits 500 ms once done() holds and 100 ms before that. If nothing comes
                        // while not done and time remains, a no-op keeps the loop going; otherwise
                        // next is left null and the loop ends. A timeout returns without an error,
                        // so the caller must check done itself.
                        if (!context.queue.TryTake(out next, done() ? 500 : 100) && !done() && DateTime.Now < end)
                        {
                            next = () => { };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from any action ends the loop and is thrown again on the
                    // calling thread after Join.
                    error = ex;
                }
            });
            thread.Start();
            thread.Join();
            if (error != null)
            {
                throw error;
            }
        }
    }
}
