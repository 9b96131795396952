using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DropForBusiness
{
    // A version counts as good once its screens have opened here, and its program is kept as the way back.
    // Any other version runs on trial until its screens open; at its first start the shop's records (the
    // browser profile) are copied, so a rollback brings them back as they were.
    static class SafeUpdate
    {
        // The build's version, from the build file.
        static readonly string Version = typeof(SafeUpdate).Assembly.GetName().Version.ToString(3);
        static string Exe { get { return Path.GetFileName(typeof(SafeUpdate).Assembly.Location); } }
        static string Dir { get { return Directory.CreateDirectory(Path.Combine(Program.DataDir, "Update")).FullName; } }
        static string Profile { get { return Path.Combine(Program.DataDir, "WebView2"); } }
        static string Kept { get { return Path.Combine(Dir, "Kept"); } }
        static string Records { get { return Path.Combine(Dir, "Records"); } }
        static string Good { get { string f = Path.Combine(Dir, "good.txt"); return File.Exists(f) ? File.ReadAllText(f) : null; } }

        public static bool OnTrial { get { string good = Good; return good != null && good != Version; } }

        // Runs before the browser profile is opened; only the first start of a trial takes the copy.
        public static void BeginTrial()
        {
            if (OnTrial && !Directory.Exists(Records) && Directory.Exists(Profile)) Copy(Profile, Records);
        }

        // Marks the running version good and keeps its program. Returns the version it came from, or null when
        // it was good already or nothing was good before.
        public static string Passed()
        {
            string good = Good;
            if (good == Version) return null;
            if (Directory.Exists(Kept)) Directory.Delete(Kept, true);
            Copy(Program.InstallDir, Kept);
            File.WriteAllText(Path.Combine(Dir, "good.txt"), Version);
            if (Directory.Exists(Records)) Directory.Delete(Records, true);
            return good;
        }

        // The kept program is started to put itself and the records back once this process has ended.
        public static void RequestRollback(string why)
        {
            File.AppendAllText(Path.Combine(Dir, "failed.txt"), Version + Environment.NewLine);
            File.WriteAllText(Path.Combine(Dir, "note.txt"), "Version " + Version + " could not start, so " + Good + " came back. " + why);
            Process.Start(new ProcessStartInfo(Path.Combine(Kept, Exe), "--restore " + Process.GetCurrentProcess().Id + " \"" + Program.InstallDir + "\"") { UseShellExecute = false });
        }

        // The kept program's start after a rollback.
        public static void Restore(int failed, string installDir)
        {
            try { Process.GetProcessById(failed).WaitForExit(); } catch (ArgumentException) { } // it has ended
            Copy(Kept, installDir);
            if (Directory.Exists(Records))
            {
                if (Directory.Exists(Profile)) Directory.Delete(Profile, true);
                Directory.Move(Records, Profile);
            }
            Process.Start(new ProcessStartInfo(Path.Combine(installDir, Exe)) { UseShellExecute = false });
        }

        // The note a rollback left, once.
        public static string TakeNote()
        {
            string f = Path.Combine(Dir, "note.txt");
            if (!File.Exists(f)) return null;
            string note = File.ReadAllText(f);
            File.Delete(f);
            return note;
        }

        public static bool FailedHere(string v)
        {
            string f = Path.Combine(Dir, "failed.txt");
            return File.Exists(f) && File.ReadAllLines(f).Contains(v);
        }

        public static long RecordsSize()
        {
            return Directory.Exists(Profile) ? Directory.GetFiles(Profile, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0;
        }

        // Negative when the drive can't be asked.
        public static long FreeSpace()
        {
            try { return new DriveInfo(Path.GetPathRoot(Program.DataDir)).AvailableFreeSpace; } catch { return -1; }
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        }
    }
}
