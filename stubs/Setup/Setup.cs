// Stand-in for the downloaded installer: it records the arguments it was started with in a file beside
// itself (Setup.exe.args), and exits.
using System.IO;
using System.Reflection;

static class Setup
{
    static void Main(string[] args)
    {
        File.WriteAllText(Assembly.GetEntryAssembly().Location + ".args", string.Join(" ", args));
    }
}
