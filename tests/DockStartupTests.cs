using System.IO;
using Xunit;

// DockStartup as its users start it, from the installation's root: mono DockStartup.exe ...
public class DockStartupTests
{
    [Fact]
    public void CheckAnswersByTheServiceState()
    {
        using (var box = new Sandbox())
        {
            // Start 3 is a manual start in the service database. --check then gives 4 for a
            // registered but stopped service, 0 once it runs, 3 for names not registered, and 2
            // with no name.
            box.Register(Sandbox.Service, 3);
            Assert.Equal(4, box.Mono("DockStartup.exe", "--check " + Sandbox.Service).Item1);
            var service = box.StartService(Sandbox.Service);
            Assert.StartsWith("agent running", service.StandardOutput.ReadLine());
            Assert.Equal(0, box.Mono("DockStartup.exe", "--check " + Sandbox.Service).Item1);
            Assert.Equal(3, box.Mono("DockStartup.exe", "--check GalraRix-99999999").Item1);
            Assert.Equal(3, box.Mono("DockStartup.exe", "--check ServerDock-0123abcd").Item1);
            Assert.Equal(2, box.Mono("DockStartup.exe", "--check").Item1);
        }
    }

    [Fact]
    public void StartupStartsAnAutomaticStoppedServiceAndLeavesAManualOne()
    {
        using (var box = new Sandbox())
        {
            const string manual = "GalraRix-0000aaaa";
            // Start 2 is automatic. --startup starts only that service and leaves the manual one
            // alone, with no lock file and no agent.
            box.Register(Sandbox.Service, 2);
            box.Register(manual, 3);
            Assert.Equal(0, box.Mono("DockStartup.exe", "--startup " + manual).Item1);
            Assert.False(File.Exists(box.LockFile(manual)));
            Assert.Empty(box.Agents());
            Assert.Equal(0, box.Mono("DockStartup.exe", "--startup " + Sandbox.Service).Item1);
            Assert.True(Sandbox.WaitFor(() => box.Agents().Length == 1));
            Assert.Equal(0, box.Mono("DockStartup.exe", "--check " + Sandbox.Service).Item1);
        }
    }

    [Fact]
    public void UninstallAsksThenRunsItselfElevated()
    {
        using (var box = new Sandbox())
        {
            // Answering n at the prompt ends with 1 before anything is uninstalled.
            var refused = box.Mono("DockStartup.exe", "--uninstall " + Sandbox.Service, "n\n");
            Assert.Equal(1, refused.Item1);
            Assert.DoesNotContain("uninstall:", refused.Item2);
            // The elevated pass's exit code comes back.
            File.WriteAllText(Path.Combine(box.Root, "releases", Sandbox.Active, "app", "setup_install.py"), "import sys\nsys.exit(9)\n");
            var failed = box.Mono("DockStartup.exe", "--uninstall " + Sandbox.Service, "y\nn\n");
            Assert.Equal(9, failed.Item1);
            // The failure is reported on stderr with the script's code in it.
            Assert.Contains("(код 9)", failed.Item3);
        }
    }

    [Fact]
    public void UninstallElevatedRemovesOnlyThisInstallationAndReportsAFailure()
    {
        using (var box = new Sandbox())
        {
            var done = box.Mono("DockStartup.exe", "--uninstall-elevated " + Sandbox.Service);
            Assert.Equal(0, done.Item1);
            Assert.Contains("GalraRix удалён", done.Item3);
            // A name not registered gives 3 and prints nothing marked uninstall:.
            var other = box.Mono("DockStartup.exe", "--uninstall-elevated GalraRix-99999999");
            Assert.Equal(3, other.Item1);
            Assert.DoesNotContain("uninstall:", other.Item2);
            // With --delete-files the exit code stays 0, but the root is still there and the
            // message tells the user to remove it by hand.
            var kept = box.Mono("DockStartup.exe", "--uninstall-elevated " + Sandbox.Service + " --delete-files");
            Assert.Equal(0, kept.Item1);
            Assert.Contains("удали её вручную", kept.Item3);
            Assert.True(Directory.Exists(box.Root));

            File.WriteAllText(Path.Combine(box.Root, "releases", Sandbox.Active, "app", "setup_install.py"),
                "import sys\nsys.stderr.write('x' * 1300 + 'служба занята')\nsys.exit(9)\n");
            var failed = box.Mono("DockStartup.exe", "--uninstall-elevated " + Sandbox.Service);
            Assert.Equal(9, failed.Item1);
            Assert.Contains("(код 9)", failed.Item3);
            Assert.Contains("служба занята", failed.Item3);
            // The message keeps the end of the script's stderr but not a run of 1200 x's, so the
            // 1300 x's before its last words are cut.
            Assert.DoesNotContain(new string('x', 1200), failed.Item3);
        }
    }
}
