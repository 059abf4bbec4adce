using System.IO;
using Xunit;

// DockStartup --startup's Desktop step, against the site stand-in on this machine.
public class DesktopTests
{
    static string Panel(Sandbox box) { return Path.Combine(box.Data, "GalraRix Desktop", "GalraRixDesktop.exe"); }

    static string PanelLog(Sandbox box) { return Path.Combine(box.Data, "GalraRix Desktop", "panel.log"); }

    static System.Diagnostics.Process StartSite(Sandbox box, string installer)
    {
        // Reading the site's first line makes sure it is serving before DockStartup asks it. Its
        // stderr logs each request, which is read after it is killed.
        var site = box.Start(Path.Combine(Sandbox.Repo, "stubs", "site-start"), "\"" + installer + "\"");
        Assert.StartsWith("site serving", site.StandardOutput.ReadLine());
        return site;
    }

    [Fact]
    public void AMissingPanelIsDownloadedInstalledRegisteredAndStartedThenOnlyStarted()
    {
        using (var box = new Sandbox())
        {
            var site = StartSite(box, Path.Combine(box.Root, "GalraRix-Desktop-setup.exe"));
            Assert.Equal(0, box.Mono("DockStartup.exe", "--startup " + Sandbox.Service).Item1);
            Assert.Equal("\"" + Panel(box) + "\" --minimized", box.RunValue("GalraRixDesktop"));
            // The first run downloads, installs, registers and starts the panel, which logs
            // --minimized.
            Assert.Equal("--minimized\n", File.ReadAllText(PanelLog(box)));

            File.Delete(PanelLog(box));
            Assert.Equal(0, box.Mono("DockStartup.exe", "--startup " + Sandbox.Service).Item1);
            Assert.Equal("--minimized\n", File.ReadAllText(PanelLog(box)));
            site.Kill();
            site.WaitForExit();
            // There is only one download request across both runs, so the second run found the
            // panel installed and only started it.
            Assert.Single(site.StandardError.ReadToEnd().Split('\n'), line => line.Contains("GET /download/"));
            Assert.Empty(Directory.GetFiles(box.Tmp, "GalraRix-Desktop-*.exe"));
        }
    }

    [Fact]
    public void APanelThatSetItsOwnAutostartIsNeitherRegisteredNorStarted()
    {
        using (var box = new Sandbox())
        {
            // Installs the panel directly, without any site.
            Assert.Equal(0, box.Mono("GalraRix-Desktop-setup.exe", "/S").Item1);
            Directory.CreateDirectory(Path.Combine(box.Config, "net.galrarix.desktop"));
            File.WriteAllText(Path.Combine(box.Config, "net.galrarix.desktop", "settings.json"), "{\"autostart_initialized\": true}");
            Assert.Equal(0, box.Mono("DockStartup.exe", "--startup " + Sandbox.Service).Item1);
            Assert.Null(box.RunValue("GalraRixDesktop"));
            Assert.False(File.Exists(PanelLog(box)));
        }
    }

    [Fact]
    public void AnInstallerThatDoesNotMatchTheSiteHashIsNotInstalled()
    {
        using (var box = new Sandbox())
        {
            string installer = Path.Combine(box.Root, "GalraRix-Desktop-setup.exe");
            var site = StartSite(box, installer);
            // Same size, other bytes: the answer's sha256 no longer fits the file served.
            byte[] bytes = File.ReadAllBytes(installer);
            bytes[bytes.Length - 1] ^= 0xFF;
            File.WriteAllBytes(installer, bytes);
            // A failed Desktop step still leaves --startup's exit code at 0.
            Assert.Equal(0, box.Mono("DockStartup.exe", "--startup " + Sandbox.Service).Item1);
            Assert.False(File.Exists(Panel(box)));
            Assert.Null(box.RunValue("GalraRixDesktop"));
            Assert.Empty(Directory.GetFiles(box.Tmp, "GalraRix-Desktop-*.exe"));
        }
    }
}
