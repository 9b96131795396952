// Stand-in for Microsoft's WebView2 browser control (NuGet package Microsoft.Web.WebView2), whose browser
// runtime exists only on Windows. It holds only the members AppForm calls, and draws no page: it reads the
// page's file from the folder its host is mapped to, takes the title from it, and plays the page's part on
// standard input once the page has loaded: "navigate URL" is a link followed in the page, "open URL" a new
// window, any other line a web message. What the program posts to the page goes to standard output, a line each.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language, string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount, object customSchemeRegistrations) { }
    }

    public class CoreWebView2Environment
    {
        // The stand-in is always there.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options) { return "stand-in"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
    }

    public class CoreWebView2PrintSettings
    {
        public string PrinterName { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public bool ShouldPrintBackgrounds { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string TryGetWebMessageAsString() { return Message; }
    }

    public class CoreWebView2
    {
        readonly Control view;
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string text;
        Thread page;

        internal CoreWebView2(Control view, CoreWebView2Environment environment)
        {
            this.view = view;
            Environment = environment;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        // No script runs in the stand-in.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult(""); }

        /// <summary>
        /// The access kind is ignored in this stub, so every mapped folder can be read; WebView2
        /// applies Deny, Allow or DenyCors to requests from other origins.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { hosts[hostName] = folderPath; }

        public void PostWebMessageAsJson(string webMessageAsJson) { Console.Out.WriteLine(webMessageAsJson); Console.Out.Flush(); }

        /// <summary>
        /// The margins, the header and footer, and the background settings are ignored here, and
        /// only the page's text with its tags stripped is drawn, on a single page; WebView2 prints
        /// the rendered page using those settings.
        /// </summary>
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            var doc = new PrintDocument { PrintController = new StandardPrintController() };
            if (!string.IsNullOrEmpty(printSettings.PrinterName))
            {
                // Mono throws on a name it does not know, so the list is asked first.
                if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(printSettings.PrinterName)) return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
                doc.PrinterSettings.PrinterName = printSettings.PrinterName;
            }
            doc.PrintPage += delegate(object s, PrintPageEventArgs e) { e.Graphics.DrawString(text, SystemFonts.DefaultFont, Brushes.Black, e.MarginBounds); };
            doc.Print();
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }

        internal void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            Uri u;
            string folder;
            // This stub loads only addresses whose host was mapped and drops every other address
            // after NavigationStarting, with no completion event. It also raises the title and
            // completion events at once on the calling thread, whereas WebView2 loads any address
            // that is not cancelled and reports completion later.
            if (starting.Cancel || !System.Uri.TryCreate(uri, UriKind.Absolute, out u) || !hosts.TryGetValue(u.Host, out folder)) return;
            string html = File.ReadAllText(Path.Combine(folder, System.Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/'))));
            DocumentTitle = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value;
            text = Regex.Replace(Regex.Replace(html, "<(script|style|title)[^>]*>.*?</\\1>|<[^>]*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "\\s*\\n\\s*", "\n").Trim();
            if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs());
            if (page == null)
            {
                page = new Thread(Play) { IsBackground = true };
                page.Start();
            }
        }

        struct PollFd { public int Fd; public short Events, Revents; }
        [DllImport("libc")]
        static extern int poll(ref PollFd fd, uint count, int timeout);

        // The page's part, a line of standard input at a time, handed to the window's thread. Standard input is
        // read only once poll says it holds something: Mono may never end a process whose thread waits in read.
        void Play()
        {
            var input = Console.OpenStandardInput();
            var bytes = new byte[4096];
            string pending = "";
            try
            {
                for (int n = 1; n > 0; )
                {
                    var fd = new PollFd { Fd = 0, Events = 1 }; // POLLIN
                    if (poll(ref fd, 1, 100) <= 0) continue;
                    n = input.Read(bytes, 0, bytes.Length);
                    pending += Encoding.UTF8.GetString(bytes, 0, n);
                    for (int end; (end = pending.IndexOf('\n')) >= 0; pending = pending.Substring(end + 1))
                    {
                        string l = pending.Substring(0, end).Trim();
                        view.BeginInvoke((Action)delegate
                        {
                            if (l.StartsWith("navigate ")) Navigate(l.Substring(9));
                            else if (l.StartsWith("open ")) { if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = l.Substring(5) }); }
                            else if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Message = l });
                        });
                    }
                }
            }
            catch (InvalidOperationException) { } // the window is gone
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Uri source;

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this, environment);
            return Task.FromResult(0);
        }

        public Uri Source
        {
            get { return source; }
            set { source = value; CoreWebView2.Navigate(value.AbsoluteUri); }
        }
    }
}
