/*
 * Drives Bootstrap.exe end to end inside a Sandbox and calls its static helpers directly. The full
 * runs read their outcome from the setup log, the progress file, the HKCU Run value and the temp
 * folder. The helper tests cover the disk-space message, the signature check, the bundle hash
 * check, and the log's size limit and masking. Tests that make their own temp folders delete them
 * in finally.
 */
using System;
using System.IO;
using Xunit;

// The installer as its users start it (mono out/Bootstrap.exe, under Xvfb for the window), and the
// rules that it rests on.
public class BootstrapTests
{
    [Fact]
    public void AFullRunInstallsTheDesktopHandsOverToTheWizardAndCleansUp()
    {
        using (var box = new Sandbox())
        {
            string progress = Path.Combine(box.Dir, "progress.json");
            // xvfb-run -a picks a free X display so the installer's window can open, and /progress
            // names the file the test reads the last stage from.
            var run = box.Run("xvfb-run", "-a mono \"" + Path.Combine(box.Root, "Bootstrap.exe") + "\" /progress=" + progress);
            Assert.Equal(0, run.Item1);
            Assert.Contains("\"stage\":\"closed\"", File.ReadAllText(progress));
            string log = File.ReadAllText(Path.Combine(box.Data, "ServerDock", "setup.log"));
            // The Visual C++ download is logged as absent, yet the run still ends with 0.
            Assert.Contains("Visual C++ x64 was not downloaded", log);
            Assert.Contains("Server Dock Desktop setup exit code 0", log);
            // The wizard is handed a bundle folder inside the sandbox's temp folder, which TMPDIR
            // points the child at.
            Assert.Contains("[wizard] setup wizard for bundle " + box.Tmp, log);
            Assert.Contains("Wizard exit code 0", log);
            string desktop = Path.Combine(box.Data, "Server Dock Desktop", "ServerDockDesktop.exe");
            Assert.True(File.Exists(desktop));
            Assert.Equal("\"" + desktop + "\" --minimized", box.RunValue("ServerDockDesktop"));
            // The temporary ServerDock-Setup-* folders must be gone once the run ends.
            Assert.Empty(Directory.GetDirectories(box.Tmp, "ServerDock-Setup-*"));
        }
    }

    [Fact]
    public void NoDesktopRunsWithoutADisplayAndSkipsTheDesktopSetup()
    {
        using (var box = new Sandbox())
        {
            // env -u DISPLAY starts Bootstrap with no display. Without /progress, the progress
            // file lands in data/ServerDock/setup-progress.json, which is checked below.
            var run = box.Run("env", "-u DISPLAY mono \"" + Path.Combine(box.Root, "Bootstrap.exe") + "\" /nodesktop");
            Assert.Equal(0, run.Item1);
            string log = File.ReadAllText(Path.Combine(box.Data, "ServerDock", "setup.log"));
            Assert.Contains("Wizard exit code 0", log);
            Assert.DoesNotContain("Desktop setup", log);
            Assert.False(Directory.Exists(Path.Combine(box.Data, "Server Dock Desktop")));
            Assert.Contains("\"stage\":\"closed\"", File.ReadAllText(Path.Combine(box.Data, "ServerDock", "setup-progress.json")));
        }
    }

    [Fact]
    public void OnlyAMicrosoftSignedDownloadWouldRun()
    {
        Assert.False(Bootstrap.IsMicrosoftSigned(Path.Combine(Sandbox.Out, "DockService.exe")));
    }

    [Fact]
    public void DiskSpaceProblemRoundsTheNeedUpAndTheFreeSpaceDown()
    {
        // 0.3 × 2^30 is 322122547.2 bytes. A need equal to the free space gives no message. A need
        // of 322122548 (just over 0.3) is shown as 0,4, and 322122546 free (just under 0.3) as
        // 0,2: the need is rounded up and the free space down, one tenth at a time.
        Assert.Null(Bootstrap.DiskSpaceProblem("C:\\", 322122547, 322122547));
        Assert.Equal("Нужно 0,4 ГБ на диске C:, свободно 0,2 ГБ. Освободи место и запусти установщик ещё раз.",
            Bootstrap.DiskSpaceProblem("C:\\", 322122548, 322122546));
    }

    [Fact]
    public void TheDesktopSetupMustBeTheBundledFileWithTheBundledHash()
    {
        string root = Path.Combine(Path.GetTempPath(), "bundle-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "desktop"));
            // Both files hold the same bytes, so only the path tells them apart. other.exe fails
            // though its hash matches, because bundle.json names desktop/setup.exe.
            string setup = Path.Combine(root, "desktop", "setup.exe"), other = Path.Combine(root, "desktop", "other.exe");
            File.WriteAllText(setup, "setup");
            File.WriteAllText(other, "setup");
            string hash = Bootstrap.ComputeSha256Hex(setup);
            // The recorded hash is written in uppercase and still passes on the next line.
            File.WriteAllText(Path.Combine(root, "bundle.json"), "{\"desktop\": {\"file\": \"desktop/setup.exe\", \"sha256\": \"" + hash.ToUpperInvariant() + "\"}}");
            Assert.True(Bootstrap.VerifyDesktopSetupSha256(root, setup));
            Assert.False(Bootstrap.VerifyDesktopSetupSha256(root, other));
            // A recorded hash that differs from the file's fails even the file bundle.json names.
            File.WriteAllText(Path.Combine(root, "bundle.json"), "{\"desktop\": {\"file\": \"desktop/setup.exe\", \"sha256\": \"" + new string('0', 64) + "\"}}");
            Assert.False(Bootstrap.VerifyDesktopSetupSha256(root, setup));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void TheSetupLogStartsOverPast2MBAndHidesTheStartUrlSecret()
    {
        string dir = Path.Combine(Path.GetTempPath(), "log-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            // One byte over 2 MiB, so InitLog starts the log over and every x is gone.
            File.WriteAllText(Path.Combine(dir, "setup.log"), new string('x', 2 * 1024 * 1024 + 1));
            Bootstrap.InitLog(dir);
            // The part of the URL after # is hidden: the log keeps the rest of the line and shows
            // … in its place.
            Bootstrap.Log("[wizard] open http://127.0.0.1:8080/#k3y-s3cret now");
            string log = File.ReadAllText(Path.Combine(dir, "setup.log"));
            Assert.DoesNotContain("xxx", log);
            Assert.Contains("open http://127.0.0.1:8080/#… now", log);
            Assert.DoesNotContain("k3y-s3cret", log);
        }
        finally { Directory.Delete(dir, true); }
    }
}
