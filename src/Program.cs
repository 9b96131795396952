using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace DropForBusiness
{
    static class Program
    {
        // The window and the page share this colour, so nothing flashes while the page loads.
        public static readonly Color Page = Color.FromArgb(247, 245, 240);

        // The folder that holds the running program and its 'app' folder.
        public static readonly string InstallDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);

        // Kept apart from the program, so an update does not touch it: the browser profile with the shop's
        // records, and the update state.
        public static string DataDir
        {
            get { return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drop for Business")).FullName; }
        }

        // The same on every start of this computer: a hash of its network adapters' physical addresses, in hex.
        public static string HardwareId()
        {
            string macs = string.Join(",", NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()).OrderBy(m => m));
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(macs)), 0, 16).Replace("-", "");
        }

        [STAThread]
        static void Main(string[] args)
        {
            // The kept program is started this way by SafeUpdate.RequestRollback, to put itself back.
            if (args.Length == 3 && args[0] == "--restore") { SafeUpdate.Restore(int.Parse(args[1]), args[2]); return; }
            if (!AppForm.RuntimeReady()) return;
            // The records are copied before the form opens the browser profile.
            SafeUpdate.BeginTrial();
            Application.EnableVisualStyles();
            Application.Run(new AppForm());
        }
    }
}
