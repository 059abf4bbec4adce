// Stand-in for the Desktop panel and its installer, programs of their own. Started with /S it is
// the installer: it copies itself into the per-user folder that its caller looks in, chosen by its
// own file name. Started otherwise it is the panel: it adds its arguments as a line to panel.log
// beside itself and ends.
using System;
using System.IO;
using System.Reflection;

static class Desktop
{
    static int Main(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        if (args.Length == 1 && args[0] == "/S")
        {
            string name = Path.GetFileName(self), folder, exe;
            if (name.StartsWith("GalraRix")) { folder = "GalraRix Desktop"; exe = "GalraRixDesktop.exe"; }
            else if (name.StartsWith("ServerDock")) { folder = "Server Dock Desktop"; exe = "ServerDockDesktop.exe"; }
            else
            {
                Console.Error.WriteLine("Unknown installer " + name);
                return 1;
            }
            string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
            Directory.CreateDirectory(target);
            File.Copy(self, Path.Combine(target, exe), true);
            return 0;
        }
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "panel.log"), string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
