// Stand-in for the Python runtime that the product bundles for Windows (python.exe, pythonw.exe):
// it replaces itself with this machine's python3, same arguments, same process, so a Kill ends
// the script itself and the exit code and output pass through.
using System;
using System.Runtime.InteropServices;

static class Python
{
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string file, string[] argv);

    static int Main(string[] args)
    {
        var argv = new string[args.Length + 2];
        argv[0] = "python3";
        args.CopyTo(argv, 1);
        execvp("python3", argv);
        Console.Error.WriteLine("python3 did not start: errno " + Marshal.GetLastWin32Error());
        return 127;
    }
}
