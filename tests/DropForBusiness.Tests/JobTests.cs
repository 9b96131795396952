/*
 * Each test starts the program through App, plays the page by writing lines to it, and waits for
 * the messages the program posts. Some tests then point this test process's own SafeUpdate at the
 * child's data folder by setting XDG_DATA_HOME, and read the update state the child left behind.
 * The print tests need a printer named Receipt whose output is appended to the receipt file, and
 * they read only what was appended after each job.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace DropForBusiness.Tests
{
    // Each job from the program's start, the page played as a person would use it.
    public class JobTests
    {
        /// <summary>
        /// Tests note this file's length before a job so that only bytes added after that point are
        /// read.
        /// </summary>
        static readonly string Receipt = Environment.GetEnvironmentVariable("RECEIPT_FILE") ?? "/tmp/receipt-printer.bin";
        /// <summary>
        /// These are the exact bytes that Printed waits for at the end of the receipt file.
        /// </summary>
        static readonly byte[] Pulse = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

        [Fact]
        public void StartShowsThePageAndKeepsOtherSitesOut()
        {
            using (var app = new App())
            {
                app.Page("ready");
                app.Page("{\"type\":\"boot-error\",\"message\":\"not on trial\"}");
                app.Page("navigate https://example.org/");
                app.Page("printers");
                // The printer list must be the first message with a type, which shows that ready,
                // a boot error sent while not on trial, and the outside link posted nothing.
                Assert.Contains("\"type\":\"printers\"", app.Posted("\"type\""));
                // xwininfo lists every window on the X display with its title, so this checks the
                // title the window shows.
                var windows = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
                Assert.Contains("\"Shop - Drop for Business\"", windows.StandardOutput.ReadToEnd());
                // Following a link to the program's own page loads it again, which posts hello
                // with the build's version.
                app.Page("navigate https://drop-for-business.example/index.html");
                Assert.Equal("{\"type\":\"hello\",\"version\":\"1.8.7\"}", app.Posted("\"type\""));
            }
        }

        [Fact]
        public void FetchImageGivesPicturesOnly()
        {
            using (var server = new Server())
            using (var app = new App())
            {
                byte[] png = { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0 };
                // Bytes go into Files directly, because Serve only takes text.
                server.Files["x.png"] = png;
                server.Serve("x.txt", "not a picture");
                app.Page("{\"type\":\"fetch-image\",\"id\":\"a\",\"url\":\"" + server.Url + "x.png\"}");
                // The picture comes back base64-encoded inside a PNG data URL with a null error,
                // and the text file gets data null and an error.
                Assert.Contains("\"id\":\"a\",\"data\":\"data:image/png;base64," + Convert.ToBase64String(png) + "\",\"error\":null", app.Posted("\"image\""));
                app.Page("{\"type\":\"fetch-image\",\"id\":\"b\",\"url\":\"" + server.Url + "x.txt\"}");
                Assert.Contains("\"data\":null,\"error\":\"That link is not a picture.\"", app.Posted("\"image\""));
            }
        }

        /// <summary>
        /// Builds latest.json with version, link, hash and notes. The more argument is appended as
        /// extra fields, for example ,"bad":["1.8.7"].
        /// </summary>
        static void Offer(Server server, string v, string sha256, string more = "")
        {
            server.Serve("latest.json", "{\"v\":\"" + v + "\",\"url\":\"" + server.Url + "setup.exe\",\"sha256\":\"" + sha256 + "\",\"notes\":\"Faster\"" + more + "}");
        }

        [Fact]
        public void CheckOffersWhatThisBuildShouldTake()
        {
            string data = App.NewFolder();
            // Marks 1.9.1 as having failed on this computer, so a later offer of 1.9.1 must be
            // turned down.
            File.WriteAllText(Path.Combine(App.Update(data), "failed.txt"), "1.9.1" + Environment.NewLine);
            using (var server = new Server())
            using (var app = new App(data, server.Url + "latest.json"))
            {
                // A check accepts the hash 00, because only install compares the hash.
                Offer(server, "1.9.0", "00");
                app.Page("check");
                Assert.Equal("{\"type\":\"update-available\",\"version\":\"1.9.0\",\"notes\":\"Faster\"}", app.Posted("\"update-"));
                // An offer equal to the running 1.8.7 is not newer, so no update is available.
                Offer(server, "1.8.7", "00");
                app.Page("check");
                Assert.Equal("{\"type\":\"update-none\",\"version\":\"1.8.7\"}", app.Posted("\"update-"));
                // An older 1.8.6 is still offered when the offer lists the running 1.8.7 as bad.
                Offer(server, "1.8.6", "00", ",\"bad\":[\"1.8.7\"]");
                app.Page("check");
                Assert.Contains("\"update-available\",\"version\":\"1.8.6\"", app.Posted("\"update-"));
                // 1.9.1 is newer but failed here before, so no update is available.
                Offer(server, "1.9.1", "00");
                app.Page("check");
                Assert.Contains("\"update-none\"", app.Posted("\"update-"));
                // Without url and sha256, Updater.Read gives null, and the program posts an update
                // error.
                server.Serve("latest.json", "{\"v\":\"1.9.0\"}");
                app.Page("check");
                Assert.Contains("\"update-error\"", app.Posted("\"update-"));
            }
        }

        [Fact]
        public void InstallRunsTheCheckedInstallerAndCloses()
        {
            using (var server = new Server())
            using (var app = new App(null, server.Url + "latest.json"))
            {
                byte[] setup = File.ReadAllBytes(Path.Combine(App.Bin, "Setup.exe"));
                server.Files["setup.exe"] = setup;
                // The download is expected in the temp folder, which TMPDIR sets to Data, under a
                // name that carries the offered version.
                string dest = Path.Combine(app.Data, "Drop-for-Business-Setup-1.9.0.exe");
                Offer(server, "1.9.0", "00");
                app.Page("check");
                app.Posted("update-available");
                app.Page("install");
                // A hash of 00 cannot match the served file, so the install stops and nothing is
                // left at dest.
                Assert.Contains("The downloaded file is not the one Drop published", app.Posted("\"update-error\""));
                Assert.False(File.Exists(dest));
                // The hex hash of the served bytes; SameFile compares it ignoring case.
                using (var sha = SHA256.Create()) Offer(server, "1.9.0", BitConverter.ToString(sha.ComputeHash(setup)).Replace("-", ""));
                app.Page("check");
                app.Posted("update-available");
                app.Page("install");
                app.Posted("\"update-progress\"");
                app.Posted("\"update-installing\"");
                Assert.True(app.Closes());
                Assert.Equal("/quiet /relaunch", App.Read(dest + ".args"));
            }
        }

        [Fact]
        public void ATrialPassesWhenItsScreensOpen()
        {
            string data = App.NewFolder();
            // good.txt names 1.8.6 while this build is 1.8.7, so the program starts on trial.
            File.WriteAllText(Path.Combine(App.Update(data), "good.txt"), "1.8.6");
            using (var app = new App(data))
            {
                app.Page("ready");
                // Sending ready marks the screens as open, and the good version that Passed
                // replaced is posted as from.
                Assert.Equal("{\"type\":\"updated\",\"from\":\"1.8.6\",\"version\":\"1.8.7\"}", app.Posted("\"type\""));
            }
            // DataDir is read again at each use, so setting this variable points this process's
            // SafeUpdate at the child's folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Assert.False(SafeUpdate.OnTrial);
            Assert.True(File.Exists(Path.Combine(App.Update(data), "Kept", "DropForBusiness.exe")));
        }

        [Fact]
        public void AFailedTrialGoesBackWithTheRecords()
        {
            string data = App.NewFolder(), update = App.Update(data);
            File.WriteAllText(Path.Combine(update, "good.txt"), "1.8.6");
            // The kept program is the installer stand-in, which only writes down how it was started, so nothing
            // restores over the tests' own folder.
            string kept = Directory.CreateDirectory(Path.Combine(update, "Kept")).FullName;
            File.Copy(Path.Combine(App.Bin, "Setup.exe"), Path.Combine(kept, "DropForBusiness.exe"));
            // These are the records that the trial copies to Update/Records at its start.
            string records = Directory.CreateDirectory(Path.Combine(data, "Drop for Business", "WebView2")).FullName;
            File.WriteAllText(Path.Combine(records, "sales"), "before");
            int failed;
            using (var app = new App(data))
            {
                failed = app.Id;
                // A boot error during a trial starts the kept program to restore and closes this
                // one.
                app.Page("{\"type\":\"boot-error\",\"message\":\"x\"}");
                Assert.True(app.Closes());
            }
            Assert.Equal("--restore " + failed + " " + App.Bin, App.Read(Path.Combine(kept, "DropForBusiness.exe.args")));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Assert.True(SafeUpdate.FailedHere("1.8.7"));
            Assert.False(SafeUpdate.FailedHere("1.8.6"));
            // The program itself adds the text "The screens did not start:" in front of the page's
            // message.
            Assert.Equal("Version 1.8.7 could not start, so 1.8.6 came back. The screens did not start: x", SafeUpdate.TakeNote());
            // TakeNote deletes the note, so the second call finds nothing.
            Assert.Null(SafeUpdate.TakeNote());

            // Changing the profile after the copy lets the next assertions show that Restore puts
            // the copy back.
            File.WriteAllText(Path.Combine(records, "sales"), "after");
            string install = App.NewFolder();
            SafeUpdate.Restore(failed, install);
            Assert.Equal("", App.Read(Path.Combine(install, "DropForBusiness.exe.args")));
            Assert.Equal("before", File.ReadAllText(Path.Combine(records, "sales")));
        }

        // What the receipt printer has taken since 'from', once it ends with the drawer pulse.
        static byte[] Printed(long from)
        {
            // The Sleep sits in the increment, so the first read happens at once. There are up to
            // 300 reads, 100 ms apart.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                byte[] all = File.ReadAllBytes(Receipt);
                // For example, with from at 100 and a 105-byte file ending in the pulse, this
                // returns those last 5 bytes.
                if (all.Length >= from + Pulse.Length && all.Skip(all.Length - Pulse.Length).SequenceEqual(Pulse)) return all.Skip((int)from).ToArray();
            }
            throw new Exception("The receipt printer took nothing.");
        }

        [Fact]
        public void PrintersListsTheReceiptPrinter()
        {
            using (var app = new App())
            {
                app.Page("printers");
                string list = app.Posted("\"printers\"");
                Assert.Contains("\"Receipt\"", list);
                // Receipt must be both listed and reported as the default printer.
                Assert.Contains("\"default\":\"Receipt\"", list);
            }
        }

        [Fact]
        public void PrintSendsThePageThenOpensTheDrawer()
        {
            using (var app = new App())
            {
                long from = new FileInfo(Receipt).Length;
                app.Page("{\"type\":\"print\",\"printer\":\"Receipt\",\"drawer\":true}");
                Assert.Equal("{\"type\":\"print-done\"}", app.Posted("\"type\""));
                // Printed returns only once the pulse ends the file, so the page came first and
                // the drawer followed. The byte count shows that more than the pulse was printed.
                Assert.True(Printed(from).Length > 1000);
                app.Page("{\"type\":\"print\",\"printer\":\"Nope\"}");
                // The quotes appear escaped because the message is JSON.
                Assert.Contains("The printer \\\"Nope\\\" is not available.", app.Posted("\"print-error\""));
            }
        }

        [Fact]
        public void DrawerSendsThePulseToTheDefaultPrinter()
        {
            using (var app = new App())
            {
                long from = new FileInfo(Receipt).Length;
                app.Page("{\"type\":\"drawer\"}");
                Assert.Equal("{\"type\":\"drawer-done\"}", app.Posted("\"type\""));
                // With no printer named, the default Receipt printer takes exactly the pulse and
                // nothing else.
                Assert.Equal(Pulse, Printed(from));
                app.Page("{\"type\":\"drawer\",\"printer\":\"Nope\"}");
                // Only the start of the error is checked, so whatever reason follows it is not
                // compared.
                Assert.Contains("The cash drawer did not open: ", app.Posted("\"print-error\""));
            }
        }
    }
}
