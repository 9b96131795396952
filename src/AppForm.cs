/*
 * Hosts the shop's web screens in a WebView2 control and acts as their native side through a small
 * message protocol. The page posts either plain command strings or JSON objects. OnPage sends
 * these on to printing, the cash drawer, the printer list, image fetching and updates, and each
 * action replies through Tell as a JSON object with a "type" field. Start builds the browser,
 * keeps the page on its own host and starts the timers. On a trial run of a newly installed build,
 * a 90-second watchdog rolls back unless the page says "ready" first. Check stores an offered
 * release in latest, and Install, guarded by busy, downloads it, verifies it, launches it and
 * closes the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DropForBusiness
{
    // Everything the person sees and touches: one window running the shop screens, printing without a box,
    // getting updates quietly.
    class AppForm : Form
    {
        /// <summary>
        /// The CoreWebView2 inside this control stays null until Start has awaited
        /// EnsureCoreWebView2Async, which is why Tell checks for null before posting.
        /// </summary>
        readonly WebView2 web = new WebView2();
        /// <summary>
        /// Watchdog for a trial run. It is non-null only while armed, and it is cleared by "ready",
        /// by its own tick or by GoBack, so it fires at most once.
        /// </summary>
        System.Windows.Forms.Timer watch;
        /// <summary>
        /// Update info from the last Check that offered a release; Install reads v, url, sha256 and
        /// size from it, and does nothing while it is null.
        /// </summary>
        Dictionary<string, object> latest;
        /// <summary>
        /// Set for the whole of Install so that checks and a second install are skipped; it is
        /// reset only on failure, because success closes the window.
        /// </summary>
        bool busy;

        public AppForm()
        {
            Text = "Drop for Business";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Program.Page;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 820);
            MinimumSize = new Size(960, 600);
            // The size, minimum size and centring take effect when the person restores the window
            // from maximized.
            WindowState = FormWindowState.Maximized;

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Program.Page;
            Controls.Add(web);

            // Starting on Load means the window handle exists before the WebView2 is initialised.
            this.Load += Start;
        }

        // Without the runtime, the person is offered Microsoft's download.
        public static bool RuntimeReady()
        {
            // The probe throws WebView2RuntimeNotFoundException when no runtime is installed; only
            // that exception is caught. After the message the result is false whichever button is
            // pressed.
            try { CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); return true; }
            catch (WebView2RuntimeNotFoundException)
            {
                DialogResult r = MessageBox.Show("Drop for Business needs Microsoft WebView2, a free part of Windows that this computer does not have yet.\n\nClick OK to download it from Microsoft. Install it, then open Drop for Business again.", "Drop for Business", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (r == DialogResult.OK) OpenOutside("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                return false;
            }
        }

        /// <summary>
        /// As an async void handler, it must catch its own failures: on a trial run they roll back,
        /// otherwise the person sees the error and the window closes.
        /// </summary>
        async void Start(object sender, EventArgs e)
        {
            try
            {
                // Removing these variables for this process stops outside settings from changing
                // the browser's arguments, executable, data folder or channel, so the options
                // below decide them.
                foreach (string v in new string[] { "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "WEBVIEW2_USER_DATA_FOLDER", "WEBVIEW2_RELEASE_CHANNEL_PREFERENCE" })
                    Environment.SetEnvironmentVariable(v, null);
                // Lets the page play sound without the person clicking first.
                string args = "--autoplay-policy=no-user-gesture-required";
                var options = new CoreWebView2EnvironmentOptions(args, null, null, false, null);
                // The browser profile (cookies, storage) is kept in a WebView2 folder under
                // Program.DataDir.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "WebView2"), options);
                await web.EnsureCoreWebView2Async(env);

                var core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                // Expose the hardware id to the page.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("window.DFB_HW='" + Program.HardwareId() + "';");
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                // Requests to the virtual host are served from the app folder inside the install
                // directory.
                core.SetVirtualHostNameToFolderMapping("drop-for-business.example", Path.Combine(Program.InstallDir, "app"), CoreWebView2HostResourceAccessKind.Allow);
                // Pop-ups never open a second window; they go to OpenOutside, which drops any
                // scheme it does not allow.
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs a) { a.Handled = true; OpenOutside(a.Uri); };
                // Any navigation that fails Ours is cancelled and passed out, so this window only
                // ever shows the app's own pages.
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs a) { if (!Ours(a.Uri)) { a.Cancel = true; OpenOutside(a.Uri); } };
                core.DocumentTitleChanged += delegate { Text = string.IsNullOrEmpty(core.DocumentTitle) ? "Drop for Business" : core.DocumentTitle; };
                core.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs a)
                {
                    string m = null;
                    // TryGetWebMessageAsString throws when the page posted an object rather than a
                    // string; m then stays null and OnPage ignores it.
                    try { m = a.TryGetWebMessageAsString(); } catch { }
                    OnPage(m);
                };
                // 'ready' comes from the page, once its screens are on screen.
                core.NavigationCompleted += delegate
                {
                    // Sent after every completed navigation, reloads included, with this build's
                    // version.
                    Tell(new Dictionary<string, object> { { "type", "hello" }, { "version", "1.8.7" } });
                };
                // Set only after all handlers are attached, so the first navigation is seen by
                // them.
                web.Source = new Uri("https://drop-for-business.example/index.html");

                if (SafeUpdate.OnTrial)
                {
                    // 90000 ms is 90 seconds for the new build to report "ready".
                    watch = new System.Windows.Forms.Timer { Interval = 90000 };
                    // The timer stops and clears itself before rolling back, so the rollback is
                    // asked for once.
                    watch.Tick += delegate { watch.Stop(); watch = null; GoBack("The new version did not open its screens in time."); };
                    watch.Start();
                }

                // Check for an update a little after the screens are up, then every six hours.
                System.Windows.Forms.Timer later = new System.Windows.Forms.Timer { Interval = 20000 };
                // First tick after 20 s, then every 21,600,000 ms (six hours); false makes the
                // check silent and subject to the rollout share.
                later.Tick += delegate { later.Interval = 6 * 60 * 60 * 1000; Check(false); };
                later.Start();
            }
            catch (Exception ex)
            {
                if (SafeUpdate.OnTrial) GoBack("The new version could not start: " + ex.Message);
                else { MessageBox.Show("Drop for Business could not start.\n\n" + ex.Message, "Drop for Business", MessageBoxButtons.OK, MessageBoxIcon.Error); Close(); }
            }
        }

        /// <summary>
        /// Stops the watchdog, asks for the rollback and hides the window. The close is posted with
        /// BeginInvoke so it runs after the current tick or message handler has returned.
        /// </summary>
        void GoBack(string why)
        {
            if (watch != null) { watch.Stop(); watch = null; }
            SafeUpdate.RequestRollback(why);
            try { Hide(); } catch { }
            BeginInvoke((Action)delegate { Close(); });
        }

        /// <summary>
        /// Serialises msg to JSON and posts it, so the page receives an object. Lists serialise as
        /// arrays, and the message is dropped silently before the browser exists or if posting
        /// fails.
        /// </summary>
        void Tell(Dictionary<string, object> msg)
        {
            try
            {
                if (web.CoreWebView2 != null)
                    web.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(msg));
            }
            catch { }
        }

        /// <summary>
        /// Plain command strings are matched first; anything else is parsed as JSON only when it
        /// starts with '{'.
        /// </summary>
        void OnPage(string m)
        {
            if (m == "check") { Check(true); return; }
            if (m == "install") { Install(); return; }
            if (m == "ready")
            {
                if (watch != null) { watch.Stop(); watch = null; }
                // A non-null result from Passed is reported to the page as the version this update
                // came from, and a non-null note from TakeNote as an update error.
                string from = SafeUpdate.Passed();
                if (from != null) Tell(new Dictionary<string, object> { { "type", "updated" }, { "from", from }, { "version", "1.8.7" } });
                string failed = SafeUpdate.TakeNote();
                if (failed != null) Tell(new Dictionary<string, object> { { "type", "update-error" }, { "message", failed } });
                return;
            }
            if (m == "printers") { SendPrinters(); return; }

            if (m == null || !m.StartsWith("{")) return;
            Dictionary<string, object> msg = null;
            try { msg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(m); } catch { }
            if (msg == null) return;
            // Missing keys become "", so a print with no printer named goes to the default
            // printer.
            string type = msg.ContainsKey("type") ? Convert.ToString(msg["type"]) : "";
            string printer = msg.ContainsKey("printer") ? Convert.ToString(msg["printer"]) : "";
            // Only a JSON boolean true opens the drawer; "true" or 1 do not.
            bool drawer = msg.ContainsKey("drawer") && msg["drawer"] is bool && (bool)msg["drawer"];

            // Outside a trial run a boot error from the page is ignored.
            if (type == "boot-error") { if (SafeUpdate.OnTrial) GoBack("The screens did not start: " + (msg.ContainsKey("message") ? Convert.ToString(msg["message"]) : "")); return; }
            if (type == "print") { PrintNow(printer, drawer); return; }
            if (type == "drawer") { OpenDrawer(printer, true); return; }
            // A missing url becomes "", which fails the link check and comes back as an error
            // carrying the same id.
            if (type == "fetch-image") { FetchImage(msg.ContainsKey("id") ? Convert.ToString(msg["id"]) : "", msg.ContainsKey("url") ? Convert.ToString(msg["url"]) : ""); return; }
        }

        // The page cannot reach pictures on other sites itself. This fetches one: web links only, a small
        // response, the bytes checked, and the page only ever gets back a data URI.
        void FetchImage(string id, string url)
        {
            // The download runs on a pool thread so the window stays responsive; the reply goes
            // back through BeginInvoke because the WebView must be used from the UI thread.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string data = null; string err = null;
                try
                {
                    Uri u;
                    // Only absolute http and https links are accepted; file and other schemes are
                    // refused.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https"))
                        throw new Exception("That is not a web link.");
                    // The OR adds TLS 1.2 to the process-wide protocols without removing any.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    var req = (HttpWebRequest)WebRequest.Create(u);
                    // 25 seconds for the response and for each read or write.
                    req.Timeout = 25000; req.ReadWriteTimeout = 25000; req.AllowAutoRedirect = true;
                    req.UserAgent = "Mozilla/5.0 (Windows NT 10.0) DropForBusiness/1.8.7";
                    using (var resp = req.GetResponse())
                    using (var stream = resp.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        byte[] buffer = new byte[65536]; long total = 0; int n;
                        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            total += n;
                            // The cap is 8,388,608 bytes. It is checked before each chunk is
                            // written, so after 128 full 64 KiB chunks the total is exactly the
                            // cap, and any further byte throws.
                            if (total > 8 * 1024 * 1024) throw new Exception("The picture is too big.");
                            ms.Write(buffer, 0, n);
                        }
                        byte[] bytes = ms.ToArray();
                        // The type comes from the bytes themselves, not from the server's
                        // Content-Type.
                        string kind = SniffImage(bytes);
                        if (kind == null) throw new Exception("That link is not a picture.");
                        data = "data:" + kind + ";base64," + Convert.ToBase64String(bytes);
                    }
                }
                catch (Exception e) { err = e.Message; }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        // On success data is set and error is null, on failure the reverse; the id
                        // lets the page match the reply to its request.
                        Tell(new Dictionary<string, object> { { "type", "image" }, { "id", id }, { "data", data }, { "error", err } });
                    });
                }
                catch { }
            });
        }

        // Match the actual bytes, not the header, so nothing that is not a picture is returned.
        static string SniffImage(byte[] b)
        {
            // Each test needs more bytes than the highest index it reads, so a short response
            // returns null instead of throwing.
            if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
            if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
            if (b.Length > 6 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return "image/gif";
            if (b.Length > 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
            return null;
        }

        void SendPrinters()
        {
            var names = new List<string>();
            // If listing fails, the list is sent empty, and the default is "" when it cannot be
            // read.
            try { foreach (string n in PrinterSettings.InstalledPrinters) names.Add(n); } catch { }
            string def = ""; try { def = new PrinterSettings().PrinterName; } catch { }
            Tell(new Dictionary<string, object> { { "type", "printers" }, { "list", names }, { "default", def } });
        }

        async void PrintNow(string printer, bool drawer)
        {
            try
            {
                // Prints the current page straight to the printer with no dialog, no header or
                // footer, zero margins, and backgrounds included.
                CoreWebView2PrintSettings ps = web.CoreWebView2.Environment.CreatePrintSettings();
                // An empty name leaves the printer the settings start with.
                if (!string.IsNullOrEmpty(printer)) ps.PrinterName = printer;
                ps.ShouldPrintHeaderAndFooter = false;
                ps.ShouldPrintBackgrounds = true;
                ps.MarginTop = 0; ps.MarginBottom = 0; ps.MarginLeft = 0; ps.MarginRight = 0;
                CoreWebView2PrintStatus status = await web.CoreWebView2.PrintAsync(ps);
                if (status != CoreWebView2PrintStatus.Succeeded)
                    throw new Exception(status == CoreWebView2PrintStatus.PrinterUnavailable ? "The printer \"" + printer + "\" is not available. Check that it is switched on and connected." : "The receipt did not print. Check the printer and try again.");
                // The drawer opens only after a successful print. A drawer failure posts its own
                // print-error, and print-done is still sent afterwards.
                if (drawer) OpenDrawer(printer, false);
                Tell(new Dictionary<string, object> { { "type", "print-done" } });
            }
            catch (Exception ex)
            {
                Tell(new Dictionary<string, object> { { "type", "print-error" }, { "message", ex.Message } });
            }
        }

        /// <summary>
        /// asked is true when the page asked for the drawer alone; only then is success answered
        /// with drawer-done.
        /// </summary>
        void OpenDrawer(string printer, bool asked)
        {
            // ESC p 0 25 250: the cash drawer pulse.
            string target = printer;
            // An empty name falls back to the default printer; if that cannot be read, the target
            // stays empty.
            if (string.IsNullOrEmpty(target)) { try { target = new PrinterSettings().PrinterName; } catch { } }
            // A non-null result from RawPrinter.Send is taken as the failure message.
            string fail = RawPrinter.Send(target, new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA });
            if (fail != null) Tell(new Dictionary<string, object> { { "type", "print-error" }, { "message", "The cash drawer did not open: " + fail } });
            else if (asked) Tell(new Dictionary<string, object> { { "type", "drawer-done" } });
        }

        /// <summary>
        /// asked is true when the person started the check; unasked checks report neither "no
        /// update" nor errors.
        /// </summary>
        async void Check(bool asked)
        {
            // Skipped while an install is running.
            if (busy) return;
            try
            {
                string json;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    // DFB_UPDATE_URL replaces the feed address. The ticks query gives each request
                    // a new URL, which together with no-cache avoids a stale copy.
                    json = await wc.DownloadStringTaskAsync(new Uri((Environment.GetEnvironmentVariable("DFB_UPDATE_URL") ?? "https://vendor-downloads.example/downloads/latest.json") + "?t=" + DateTime.UtcNow.Ticks));
                }
                // A null from Updater.Read is treated as information that could not be checked.
                var info = Updater.Read(json);
                if (info == null) throw new Exception("The update information from Drop could not be checked.");
                string avail = Convert.ToString(info["v"]);
                // latest.json may list bad versions; a build on that list is offered the current release
                // even when that release is not newer.
                bool onBad = info.ContainsKey("bad") && info["bad"] is ArrayList
                             && ((ArrayList)info["bad"]).Contains("1.8.7");
                // If this build is on the bad list, an older release such as 1.8.6 is still
                // offered, but the same version is not.
                bool newer = Updater.Newer(avail, "1.8.7") || (onBad && avail != "1.8.7");
                // A build that already failed here is not offered again. Without this, every check re-offers the
                // same release and the person has to know enough to close it.
                if (newer && SafeUpdate.FailedHere(avail)) newer = false;
                // A check the person did not ask for offers the release only to the installs inside its rollout share.
                if (newer && !asked) if (!Updater.InRollout(avail, info.ContainsKey("pct") ? Convert.ToInt32(info["pct"]) : 100)) newer = false;
                if (newer)
                {
                    latest = info;
                    Tell(new Dictionary<string, object> { { "type", "update-available" }, { "version", avail }, { "notes", info.ContainsKey("notes") ? info["notes"] : "" } });
                }
                else if (asked)
                {
                    Tell(new Dictionary<string, object> { { "type", "update-none" }, { "version", "1.8.7" } });
                }
            }
            catch (Exception ex)
            {
                if (asked) Tell(new Dictionary<string, object> { { "type", "update-error" }, { "message", "Could not check for updates. Check the internet and try again. (" + ex.Message + ")" } });
            }
        }

        async void Install()
        {
            // Needs an offer from Check first.
            if (busy || latest == null) return;
            busy = true;
            string avail = Convert.ToString(latest["v"]);
            string dest = Path.Combine(Path.GetTempPath(), "Drop-for-Business-Setup-" + avail + ".exe");
            try
            {
                // Room for three copies of the program, twice the shop's records, and 100 MB to spare.
                long estimate = 3 * (latest.ContainsKey("size") ? Convert.ToInt64(latest["size"]) : 4000000L) + SafeUpdate.RecordsSize() * 2 + 100 * 1024 * 1024;
                long room = SafeUpdate.FreeSpace();
                // A negative result means the free space is unknown, and the check is skipped.
                if (room >= 0 && room < estimate) throw new Exception("There is not enough free space on this computer to update safely (" + (estimate / 1048576) + " MB needed, " + (room / 1048576) + " MB free). Free some space, then try again.");
                // A broken download is tried again, up to three times, waiting a little longer each time.
                for (int attempt = 1; ; attempt++)
                {
                    bool ok = false;
                    try
                    {
                        using (var wc = new WebClient())
                        {
                            var shown = -1;
                            wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs a)
                            {
                                // Progress is posted only when the whole percent changes.
                                if (a.ProgressPercentage == shown) return;
                                shown = a.ProgressPercentage;
                                Tell(new Dictionary<string, object> { { "type", "update-progress" }, { "percent", shown } });
                            };
                            // Every attempt writes to the same temp path, replacing a partial
                            // file.
                            await wc.DownloadFileTaskAsync(new Uri(Convert.ToString(latest["url"])), dest);
                        }
                        ok = true;
                    }
                    catch (WebException)
                    {
                        if (attempt >= 3) throw new Exception("The update could not be downloaded. Check the internet and try again.");
                    }
                    if (ok) break;
                    await Task.Delay(4000 * attempt);
                }
                // The file must match the sha256 from the feed; if it does not, it is deleted
                // before the error.
                if (!Updater.SameFile(dest, Convert.ToString(latest["sha256"])))
                {
                    try { File.Delete(dest); } catch { }
                    throw new Exception("The downloaded file is not the one Drop published, so it was not installed.");
                }
                Tell(new Dictionary<string, object> { { "type", "update-installing" } });
                // The installer is started directly, without the shell, with quiet and relaunch
                // arguments.
                var psi = new ProcessStartInfo(dest, "/quiet /relaunch");
                psi.UseShellExecute = false;
                Process.Start(psi);
                // Closes at once and leaves busy set, so nothing else starts meanwhile.
                Close();
            }
            catch (Exception ex)
            {
                // Cleared so the person can try again.
                busy = false;
                Tell(new Dictionary<string, object> { { "type", "update-error" }, { "message", ex.Message } });
            }
        }

        static bool Ours(string uri)
        {
            // Case-insensitive prefixes: the app's own host, plus blob, data and about pages such
            // as about:blank.
            return uri.StartsWith("https://drop-for-business.example/", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase);
        }

        // Web, mail, phone and WhatsApp links open outside the app; nothing else does.
        public static void OpenOutside(string uri)
        {
            // Empty links and any other scheme are dropped silently, and failures to open the
            // default handler are swallowed.
            if (string.IsNullOrEmpty(uri)) return;
            if (!uri.StartsWith("https:", StringComparison.OrdinalIgnoreCase) && !uri.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                && !uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) && !uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)
                && !uri.StartsWith("whatsapp:", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
        }
    }
}
