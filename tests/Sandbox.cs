using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test's own machine state: HOME, XDG folders, TMPDIR and Mono's registry in a fresh folder,
// a copy of the sample installation from out/, and every process it starts, ended by its id.
sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test assembly's folder, and copied by every Sandbox.
    /// </summary>
    public static readonly string Out = FindOut();
    public const string Service = "GalraRix-0123abcd";
    /// <summary>
    /// Twenty lowercase hex characters, the form DockService expects for the active release id.
    /// </summary>
    public const string Active = "0123456789abcdef0123";
    /// <summary>
    /// Each Sandbox gets a fresh folder, and the assembly attribute above runs tests one at a time.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "dock-test-" + Guid.NewGuid().ToString("N"));
    public readonly string Root;
    readonly List<Process> started = new List<Process>();

    public Sandbox(string rootName = "inst")
    {
        Root = Path.Combine(Dir, rootName);
        foreach (string file in Directory.GetFiles(Out, "*", SearchOption.AllDirectories))
        {
            // Out.Length + 1 drops out/'s own path and the separator, leaving the file's path
            // relative to out/.
            string copy = Path.Combine(Root, file.Substring(Out.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        foreach (string name in new[] { "home", "data", "config", "tmp", "registry" }) Directory.CreateDirectory(Path.Combine(Dir, name));
    }

    public string Tmp { get { return Path.Combine(Dir, "tmp"); } }
    public string Data { get { return Path.Combine(Dir, "data"); } }
    public string Config { get { return Path.Combine(Dir, "config"); } }
    public string LockFile(string service) { return Path.Combine(Tmp, service + ".lock"); }

    public Process Start(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        info.EnvironmentVariables["HOME"] = Path.Combine(Dir, "home");
        info.EnvironmentVariables["XDG_DATA_HOME"] = Data;
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = Config;
        // TMPDIR makes Path.GetTempPath in the child return Tmp, so lock files and downloads land
        // where LockFile and the tests look.
        info.EnvironmentVariables["TMPDIR"] = Tmp;
        // Moves Mono's machine registry, where services are registered, into the sandbox. HKCU
        // stays under HOME, where RunValue reads it.
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
        Process process = Process.Start(info);
        // Kept so that Dispose can end the process even if the test fails first.
        started.Add(process);
        return process;
    }

    // Runs to the end and gives the exit code, standard output and standard error.
    public Tuple<int, string, string> Run(string file, string arguments, string input = "")
    {
        Process process = Start(file, arguments);
        // Stderr is drained in the background while stdin is written and stdout read, so neither
        // pipe can fill up and block the child.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        // Closing stdin gives the child end of input once the scripted answers run out.
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        // A child that hangs fails the test after 120 seconds instead of blocking the run.
        Assert.True(process.WaitForExit(120000), file + " " + arguments + " did not end");
        return Tuple.Create(process.ExitCode, output, error.Result);
    }

    public Tuple<int, string, string> Mono(string exe, string arguments, string input = "")
    {
        return Run("mono", "\"" + Path.Combine(Root, exe) + "\" " + arguments, input);
    }

    // The service in the foreground, as mono-service runs it (its wrapper script cannot pass a
    // root with a space).
    public Process StartService(string name)
    {
        return Start("mono", "/usr/lib/mono/4.5/mono-service.exe -l:" + LockFile(name) + " \"" + Path.Combine(Root, "DockService.exe") + "\" \"" + Root + "\" " + name);
    }

    public void Register(string name, int start)
    {
        // The same quoted exe and root plus the name that StartService passes, stored as the
        // service's ImagePath.
        string image = "\"" + Path.Combine(Root, "DockService.exe") + "\" \"" + Root + "\" " + name;
        Assert.Equal(0, Run(Path.Combine(Repo, "stubs", "sc-create"), name + " " + start + " '" + image + "'").Item1);
    }

    // A value of HKCU's Run key, from Mono's registry in this sandbox's HOME.
    public string RunValue(string name)
    {
        // Mono keeps each registry key as a folder with a lowercase name and its values in
        // values.xml. No file means no value was ever set.
        string values = Path.Combine(Dir, "home", ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
        if (!File.Exists(values)) return null;
        foreach (XElement value in XDocument.Load(values).Root.Elements("value"))
            if ((string)value.Attribute("name") == name) return value.Value;
        return null;
    }

    public static string Repo { get { return Path.GetDirectoryName(Out); } }

    // Ids of the agents running for this sandbox, from /proc.
    public int[] Agents()
    {
        var ids = new List<int>();
        foreach (string proc in Directory.GetDirectories("/proc"))
        {
            int id;
            // Only the numeric entries of /proc are processes.
            if (!int.TryParse(Path.GetFileName(proc), out id)) continue;
            try
            {
                string command = File.ReadAllText(Path.Combine(proc, "cmdline"));
                // cmdline holds the arguments separated by NUL characters. Matching Dir leaves out
                // agents of other sandboxes, and Alive leaves out zombies.
                if (command.Contains("runtime_entry.py") && command.Contains(Dir) && Alive(id)) ids.Add(id);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return ids.ToArray();
    }

    public static bool Alive(int id)
    {
        // The state letter follows the closing parenthesis after the command name in
        // /proc/ID/stat. Z marks a zombie, which counts as ended, and a process that is gone
        // throws IOException, giving false.
        try { return !File.ReadAllText("/proc/" + id + "/stat").Split(')')[1].TrimStart().StartsWith("Z"); }
        catch (IOException) { return false; }
    }

    public static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        // Polls every 100 ms and checks once more after the deadline, so a condition met at the
        // last moment still counts.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
            if (condition()) return true;
        return condition();
    }

    [DllImport("libc")]
    public static extern int kill(int pid, int signal);
    /// <summary>
    /// Signal numbers as Linux defines them.
    /// </summary>
    public const int SIGTERM = 15, SIGKILL = 9;

    public void Dispose()
    {
        // Services that mono-service sent to the background are ended through their lock files,
        // with SIGTERM so that they end their agents.
        foreach (string lockFile in Directory.GetFiles(Tmp, "*.lock"))
        {
            int id;
            if (int.TryParse(File.ReadAllText(lockFile).Trim(), out id) && Alive(id))
            {
                kill(id, SIGTERM);
                // Waits up to 15 seconds so the service can end its agent before the processes
                // below are killed.
                WaitFor(() => !Alive(id), 15);
            }
        }
        foreach (Process process in started)
        {
            // InvalidOperationException is swallowed so that one process cannot stop the rest of
            // the cleanup.
            try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
        // Any agent still left, such as one whose service was killed above, is killed outright.
        foreach (int agent in Agents()) kill(agent, SIGKILL);
        // A folder still in use is left behind rather than failing the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    static string FindOut()
    {
        // Walks up from the test assembly's folder until one holds out/DockService.exe; Repo is
        // that folder.
        for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            if (File.Exists(Path.Combine(dir, "out", "DockService.exe"))) return Path.Combine(dir, "out");
        throw new InvalidOperationException("out/ is not built");
    }
}
