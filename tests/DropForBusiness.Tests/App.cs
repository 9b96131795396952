/*
 * Starts the built program as a child process whose data and temp folders point into a fresh
 * temporary folder and whose update address points at a test address. App writes page lines to the
 * child's standard input and queues every line the child writes to standard output, and Posted
 * takes from that queue. Server answers HTTP requests on a free loopback port with byte arrays
 * from a shared dictionary. Test parallelization is turned off for the assembly, because some
 * tests set process-wide environment variables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DropForBusiness.Tests
{
    // The program started as a person starts it, its data and temp folders in a new temporary folder. The test
    // plays the page on its standard input and reads what it posts to the page on its standard output.
    sealed class App : IDisposable
    {
        /// <summary>
        /// The trailing slash is trimmed so the path matches the install folder the program
        /// reports, which the rollback test compares as text.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        public readonly string Data;
        readonly Process process;
        readonly BlockingCollection<string> posted = new BlockingCollection<string>();

        public App(string data = null, string updateUrl = null)
        {
            Data = data ?? NewFolder();
            var start = new ProcessStartInfo(Path.Combine(Bin, "DropForBusiness.exe")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // Under Mono on Linux, LocalApplicationData follows XDG_DATA_HOME, so the program's
            // DataDir lands in Data/Drop for Business, which is the folder Update builds.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Data;
            start.EnvironmentVariables["TMPDIR"] = Data;
            // Without a test server, the update address is a fixed loopback address that the tests
            // never serve.
            start.EnvironmentVariables["DFB_UPDATE_URL"] = updateUrl ?? "http://127.0.0.1:9/latest.json";
            process = Process.Start(start);
            // The handler is attached before reading begins so that no line is missed. A null Data
            // marks the end of the stream and is not queued.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) posted.Add(e.Data); };
            process.BeginOutputReadLine();
            // The constructor waits for the page's hello, so the page has loaded before any test
            // writes a line to it.
            Posted("\"hello\"");
        }

        public int Id { get { return process.Id; } }

        public static string NewFolder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dfb-" + Guid.NewGuid())).FullName; }

        // The program's update state folder in a data folder.
        public static string Update(string data) { return Directory.CreateDirectory(Path.Combine(data, "Drop for Business", "Update")).FullName; }

        // A file's text once something has written it.
        public static string Read(string path)
        {
            // The loop polls up to 300 times 100 ms apart, about 30 seconds. The extra 200 ms
            // gives the writer time to finish, and a file that never appears makes ReadAllText
            // throw.
            for (int i = 0; i < 300 && !File.Exists(path); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(path);
        }

        public void Page(string line) { process.StandardInput.WriteLine(line); }

        // The next message posted, skipping those that don't contain the text.
        public string Posted(string text)
        {
            // Messages that do not match are taken from the queue and are lost to later calls.
            // Each wait lasts up to 30 seconds, and the method throws once a wait ends empty.
            string m;
            while (posted.TryTake(out m, 30000)) if (m.Contains(text)) return m;
            throw new Exception("Nothing posted with " + text);
        }

        public bool Closes() { return process.WaitForExit(30000); }

        public void Dispose() { if (!process.HasExited) process.Kill(); }
    }

    // latest.json, installers and pictures, served from memory on 127.0.0.1.
    sealed class Server : IDisposable
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Url;
        readonly HttpListener listener = new HttpListener();

        public Server()
        {
            // Binding port 0 lets the system pick a free port, which is then released for the
            // HttpListener to claim.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        // GetContext throws once Dispose closes the listener, and the catch below
                        // ends the thread.
                        var c = listener.GetContext();
                        byte[] b;
                        // The key is the path without its leading slash, so /x.png looks up x.png.
                        // The lock is shared with Serve because tests add files from another
                        // thread.
                        lock (Files) Files.TryGetValue(c.Request.Url.AbsolutePath.Substring(1), out b);
                        if (b == null) c.Response.StatusCode = 404;
                        else { c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); }
                        c.Response.Close();
                    }
                }
                catch (Exception) { } // closed
            }) { IsBackground = true }.Start();
        }

        public void Serve(string name, string text) { lock (Files) Files[name] = System.Text.Encoding.UTF8.GetBytes(text); }

        public void Dispose() { listener.Close(); }
    }
}
