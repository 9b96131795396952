// Stand-in for the downloaded installer: it records the arguments it was started with in a file beside
// itself (its file name with .args added), and exits.
using System.IO;
using System.Reflection;

static class Setup
{
    static void Main(string[] args)
    {
        File.WriteAllText(Assembly.GetEntryAssembly().Location + ".args", string.Join(" ", args));
    }
}
