using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DropForBusiness
{
    // Reads what latest.json offers, and decides whether this computer takes it.
    static class Updater
    {
        // The offer, or null when it is not a JSON object with a version, a link and a hash. Lists arrive as
        // ArrayList.
        public static Dictionary<string, object> Read(string json)
        {
            Dictionary<string, object> info = null;
            try { info = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); } catch { }
            return info != null && info.ContainsKey("v") && info.ContainsKey("url") && info.ContainsKey("sha256") ? info : null;
        }

        // Part by part as numbers, so 1.8.10 is above 1.8.9. A version that can't be read is never newer.
        public static bool Newer(string a, string b)
        {
            Version x, y;
            return Version.TryParse(a, out x) && Version.TryParse(b, out y) && x > y;
        }

        // This computer's place, 0 to 99, is fixed for each release, so every check gives the same answer.
        public static bool InRollout(string version, int pct)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToUInt32(sha.ComputeHash(Encoding.UTF8.GetBytes(Program.HardwareId() + "/" + version)), 0) % 100 < pct;
        }

        public static bool SameFile(string path, string sha256)
        {
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(path))
                return string.Equals(BitConverter.ToString(sha.ComputeHash(f)).Replace("-", ""), sha256, StringComparison.OrdinalIgnoreCase);
        }
    }
}
