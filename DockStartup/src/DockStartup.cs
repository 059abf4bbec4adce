/*
 * Runs as a command-line helper with four modes chosen in Main. --check reports whether the named
 * Windows service is running. --startup starts that service when it is set to automatic, then
 * makes sure the desktop panel is installed, registered for autostart and running. --uninstall
 * asks the user questions and relaunches itself elevated with --uninstall-elevated; that copy runs
 * the installation's Python uninstaller and can schedule deletion of the folder. Every mode first
 * passes the service name through ServiceName, and the checked name is reused in the registry
 * path, the manifest check and the elevated command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;

internal static class DockStartup {
    /// <summary>
    /// Base address for both the metadata request and the installer download, so the download path
    /// from the metadata is always appended to this origin.
    /// </summary>
    const string DesktopOrigin = "https://galrarix.example";
    /// <summary>
    /// Serves both as the name of the Run registry value and as the process name searched for in
    /// EnsureDesktopAndAutostart.
    /// </summary>
    const string DesktopRunValue = "GalraRixDesktop";
    const string RunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Per-user uninstall entry whose InstallLocation value is the first place
    /// FindDesktopExecutable looks.
    /// </summary>
    const string UninstallSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalraRix Desktop";
    /// <summary>
    /// 256 shifted left by 20 is 268,435,456 bytes, the largest installer size the metadata may
    /// announce.
    /// </summary>
    const long MaxInstallerBytes = 256L << 20;
    const string UninstallTitle = "Удаление GalraRix";
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
    internal static string ServiceName(string name) {
        // Only names of the form GalraRix- followed by eight lowercase hex digits pass. Everything
        // else throws, which is why the name can be placed into registry paths and command lines.
        if (name == null || !Regex.IsMatch(name, @"\AGalraRix-[a-f0-9]{8}\z")) throw new ArgumentException();
        return name;
    }
    /// <summary>
    /// The short-circuit means status is queried only when automatic is true, and start runs at
    /// most once. The delegates let Main pass in a live ServiceController.
    /// </summary>
    internal static void EnsureStarted(bool automatic, Func<ServiceControllerStatus> status, Action start) {
        if (automatic && status() == ServiceControllerStatus.Stopped) start();
    }
    /// <summary>
    /// Looks in two places in order and returns the first existing file, or null if neither exists.
    /// Each lookup has its own catch, so a failing registry read still lets the LocalAppData
    /// fallback run. Quotes are trimmed from InstallLocation because the value may be stored
    /// quoted.
    /// </summary>
    internal static string FindDesktopExecutable() {
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallSubKey)) {
                string location = key != null ? key.GetValue("InstallLocation") as string : null;
                if (!string.IsNullOrEmpty(location)) {
                    string candidate = Path.Combine(location.Trim('"'), "GalraRixDesktop.exe");
                    if (File.Exists(candidate)) return candidate;
                }
            }
        } catch {
        }
        try {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(appData)) {
                string candidate = Path.Combine(appData, "GalraRix Desktop", "GalraRixDesktop.exe");
                if (File.Exists(candidate)) return candidate;
            }
        } catch {
        }
        return null;
    }
    /// <summary>
    /// Returns true only when settings.json parses as a JSON object whose autostart_initialized
    /// member is a boolean true. A missing file, bad JSON, a non-object root or a non-boolean flag
    /// all give false. Once the flag is true, an absent Run value is left absent.
    /// </summary>
    internal static bool IsAutostartInitialized() {
        try {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(roaming)) return false;
            string path = Path.Combine(roaming, "net.galrarix.desktop", "settings.json");
            if (!File.Exists(path)) return false;
            string text = File.ReadAllText(path, Encoding.UTF8);
            var settings = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            object flag;
            if (settings != null && settings.TryGetValue("autostart_initialized", out flag) && flag is bool)
                return (bool)flag;
        } catch {
        }
        return false;
    }
    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters, two per hash byte.
    /// The caller compares this case-insensitively.
    /// </summary>
    static string Sha256Hex(string path) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(path)) {
            byte[] hash = sha.ComputeHash(fs);
            var builder = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                builder.Append(b.ToString("x2"));
            return builder.ToString();
        }
    }
    /// <summary>
    /// Fetches JSON metadata, validates the download path, hash and size, downloads to a unique
    /// temp file, and verifies length and hash. It then runs the installer silently. Every failure
    /// ends quietly; callers only learn the outcome by searching for the executable again.
    /// </summary>
    static void TryInstallDesktop() {
        string temp = null;
        try {
            try {
                // This setting is process-wide, so it also applies to the installer download
                // below.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string json;
                var meta = (HttpWebRequest)WebRequest.Create(DesktopOrigin + "/api/public");
                meta.UserAgent = "GalraRix/1.0";
                meta.Timeout = 15000;
                meta.ReadWriteTimeout = 15000;
                // A redirect response is not followed. It reaches the status check below and ends
                // the attempt.
                meta.AllowAutoRedirect = false;
                using (var response = (HttpWebResponse)meta.GetResponse()) {
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) return;
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        json = reader.ReadToEnd();
                }
                // Caps the metadata at 262,144 characters before it is parsed.
                if (string.IsNullOrEmpty(json) || json.Length > 256 * 1024) return;

                var serializer = new JavaScriptSerializer();
                var data = serializer.DeserializeObject(json) as Dictionary<string, object>;
                if (data == null || !data.ContainsKey("desktop")) return;
                var desktop = data["desktop"] as Dictionary<string, object>;
                if (desktop == null) return;
                string download = desktop.ContainsKey("download") ? desktop["download"] as string : null;
                string sha256 = desktop.ContainsKey("sha256") ? desktop["sha256"] as string : null;
                // A missing bytes member gives 0, which the size check rejects. A non-numeric
                // value makes Convert throw, and the catch ends the attempt.
                long expectedBytes = desktop.ContainsKey("bytes") ? Convert.ToInt64(desktop["bytes"]) : 0L;
                // The download value must be a path starting with a slash and free of "..",
                // because it is concatenated directly onto DesktopOrigin.
                if (string.IsNullOrEmpty(download) || !download.StartsWith("/") || download.Contains("..")) return;
                if (string.IsNullOrEmpty(sha256) || !Regex.IsMatch(sha256, @"\A[0-9a-f]{64}\z")) return;
                // For example, 50,000,000 passes, while 0, a negative number or anything above
                // 268,435,456 ends the attempt.
                if (expectedBytes <= 0 || expectedBytes > MaxInstallerBytes) return;

                // The N format gives 32 hex digits with no dashes, so concurrent runs never share
                // a temp file.
                temp = Path.Combine(Path.GetTempPath(), "GalraRix-Desktop-" + Guid.NewGuid().ToString("N") + ".exe");
                var file = (HttpWebRequest)WebRequest.Create(DesktopOrigin + download);
                file.UserAgent = "GalraRix/1.0";
                file.Timeout = 30000;
                file.ReadWriteTimeout = 60000;
                // Unlike the metadata request, the installer request follows redirects.
                file.AllowAutoRedirect = true;
                using (var response = (HttpWebResponse)file.GetResponse()) {
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) return;
                    using (var input = response.GetResponseStream())
                    using (var output = File.Create(temp)) {
                        var buffer = new byte[64 * 1024];
                        long total = 0;
                        int read;
                        // Stops as soon as the running total passes the announced size, so an
                        // oversized response never writes more than expectedBytes plus one buffer
                        // of at most 64 KiB.
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                            total += read;
                            if (total > expectedBytes) return;
                            output.Write(buffer, 0, read);
                        }
                        // A short response is rejected too. With bytes of 1,000 and only 999
                        // received, the method returns and nothing is run.
                        if (total != expectedBytes) return;
                    }
                }
                // The hash is taken after the output stream is closed, so it covers every byte
                // written.
                if (!string.Equals(Sha256Hex(temp), sha256, StringComparison.OrdinalIgnoreCase)) return;

                // Passes /S and waits at most 180,000 ms (three minutes). If the wait times out,
                // the installer is left running and the method continues to cleanup.
                using (Process installer = Process.Start(new ProcessStartInfo(temp, "/S") {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }))
                    if (installer != null) installer.WaitForExit(180000);
            } catch {
            }
        } finally {
            // Runs on every path, including the early returns inside the try, so the temp file is
            // removed whether or not it was used. A failed delete, for example while the installer
            // still holds the file, is ignored.
            try {
                if (temp != null && File.Exists(temp)) File.Delete(temp);
            } catch {
            }
        }
    }
    /// <summary>
    /// Installs the panel only when no executable is found, then searches again, so a successful
    /// silent install is picked up in the same run. Without an executable, autostart is neither
    /// changed nor started.
    /// </summary>
    internal static void EnsureDesktopAndAutostart() {
        try {
            string desktop = FindDesktopExecutable();
            if (desktop == null) {
                TryInstallDesktop();
                desktop = FindDesktopExecutable();
            }
            if (desktop == null) return;

            bool shouldRun = false;
            // CreateSubKey opens the per-user Run key, creating it if it is missing.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunSubKey)) {
                if (run != null) {
                    // An existing value with any content counts as autostart enabled and is not
                    // rewritten.
                    if (run.GetValue(DesktopRunValue) != null) {
                        shouldRun = true;
                    } else if (!IsAutostartInitialized()) {
                        // The path is quoted so that a path containing spaces survives, and
                        // --minimized matches the arguments used when the panel is launched
                        // directly.
                        run.SetValue(DesktopRunValue, "\"" + desktop + "\" --minimized", RegistryValueKind.String);
                        shouldRun = true;
                    }
                }
            }
            // The panel is started only if autostart is wanted and no process named
            // GalraRixDesktop is already running.
            if (shouldRun && Process.GetProcessesByName(DesktopRunValue).Length == 0) {
                Process.Start(new ProcessStartInfo(desktop, "--minimized") {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
            }
        } catch {
        }
    }
    /// <summary>
    /// Combines Yes/No buttons, the given icon, No as the default button and a foreground window.
    /// Only IDYES (6) returns true, so pressing Enter or closing the box counts as no.
    /// </summary>
    static bool Ask(string text, uint icon) {
        return MessageBoxW(IntPtr.Zero, text, UninstallTitle, 0x4 | icon | 0x100 | 0x10000) == 6;
    }
    /// <summary>
    /// Shows the message with only an OK button and the given icon. The result is ignored.
    /// </summary>
    static void Tell(string text, uint icon) {
        MessageBoxW(IntPtr.Zero, text, UninstallTitle, icon | 0x10000);
    }
    // Имя службы уже прошло ServiceName(): строка только GalraRix-[a-f0-9]{8}.
    internal static Dictionary<string, object> InstallationAt(string root, string name) {
        // Returns the manifest only when installation.json beside this program is a JSON object
        // whose product, service and active members are strings with the expected values. Any
        // mismatch, read error or parse error gives null.
        try {
            string text = File.ReadAllText(Path.Combine(root, "installation.json"), Encoding.UTF8);
            var manifest = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            object product, service, active;
            if (manifest == null || !manifest.TryGetValue("product", out product) || !(product is string) || (string)product != "GalraRix")
                return null;
            if (!manifest.TryGetValue("service", out service) || !(service is string) || (string)service != ServiceName(name))
                return null;
            // The active value later becomes a folder name under releases, and the 20-hex-digit
            // pattern keeps it to a single plain path segment.
            if (!manifest.TryGetValue("active", out active) || !(active is string) || !Regex.IsMatch((string)active, @"\A[a-f0-9]{20}\z"))
                return null;
            return manifest;
        } catch {
            return null;
        }
    }
    // Runtime и агент последнее мгновение читают свои файлы: папку убирает отдельный процесс после выхода программы.
    internal static string DeleteCommand(string root) {
        // The path must be rooted with a root ending in a backslash. "C:\Games\X" passes, while a
        // drive-relative "C:Games" is rejected because its root is just "C:".
        if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(root) || !Path.GetPathRoot(root).EndsWith("\\")) return null;
        string full = Path.GetFullPath(root);
        string normalized = full.TrimEnd('\\');
        string drive = Path.GetPathRoot(normalized);
        string minimal = (drive ?? "").TrimEnd('\\');
        // Rejects a bare drive root: "C:\" normalizes to "C:", which is no longer than "C:". It
        // also rejects characters that cmd treats specially inside the /c string.
        if (normalized.Length <= minimal.Length || normalized.IndexOfAny(new[] { '%', '"', '^', '!' }) >= 0)
            return null;
        // Four pings to the local host give a delay of about three seconds before rmdir removes
        // the tree quietly. The outer quotes wrap the whole /c argument.
        return "/c \"ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + normalized + "\"\"";
    }
    /// <summary>
    /// Runs the active release's bundled python.exe on setup_install.py with the manage and
    /// uninstall arguments. It returns the exit code and hands back the trimmed stderr text.
    /// </summary>
    static int RunUninstall(string root, Dictionary<string, object> manifest, out string error) {
        string release = Path.Combine(root, "releases", (string)manifest["active"]);
        var psi = new ProcessStartInfo(
            Path.Combine(release, "runtime", "python.exe"),
            "-B \"" + Path.Combine(release, "app", "setup_install.py") + "\" manage --root \"" + root + "\" uninstall"
        );
        psi.WorkingDirectory = root;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardError = true;
        // Ошибка по-русски: иначе в кодировке консоли Windows она превратится в мусор.
        psi.StandardErrorEncoding = Encoding.UTF8;
        psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        // Standard error is read to the end before WaitForExit, so the child cannot block on a
        // full pipe while this process waits.
        using (Process process = Process.Start(psi)) {
            error = process.StandardError.ReadToEnd().Trim();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
    // Вторая копия с --uninstall-elevated получает повышение через UAC и отвечает только кодом выхода.
    static int Uninstall(string[] args) {
        try {
            // Main passes at least two arguments here, so args[1] exists. A name that fails the
            // pattern throws and reaches the outer catch. The root is the folder that holds this
            // executable.
            string service = ServiceName(args[1]);
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The unelevated branch asks both questions itself. The elevated copy never sees the
            // answers except through its arguments.
            if (args[0] == "--uninstall") {
                if (args.Length != 2) return 2;
                if (!Ask("Удалить GalraRix с этого компьютера?\n\nБудут остановлены и удалены служба агента, автозапуск и правила брандмауэра GalraRix. Игровые серверы перестанут запускаться вместе с Windows.", 0x20))
                    return 1;
                bool wantDeleteFiles = Ask("Удалить также все файлы в папке\n" + root + "?\n\nВ ней находятся программа, настройки и, если ты не выбирал другое место, игровые серверы и миры. Восстановить их будет нельзя.\n\n«Да» — удалить файлы.\n«Нет» — оставить их на диске.", 0x30);
                var psi = new ProcessStartInfo(
                    Assembly.GetExecutingAssembly().Location,
                    "--uninstall-elevated " + service + (wantDeleteFiles ? " --delete-files" : "")
                );
                psi.UseShellExecute = true;
                // The runas verb requires UseShellExecute and brings up the UAC prompt.
                psi.Verb = "runas";
                try {
                    using (Process elevated = Process.Start(psi)) {
                        elevated.WaitForExit();
                        return elevated.ExitCode;
                    }
                } catch (System.ComponentModel.Win32Exception) {
                    Tell("GalraRix не удалён: для удаления нужны права администратора.", 0x30);
                    return 1;
                }
            }
            // This branch serves --uninstall-elevated. It accepts exactly two arguments, or three
            // when the third is --delete-files.
            bool deleteFiles = args.Length == 3 && args[2] == "--delete-files";
            if (args.Length != 2 && !deleteFiles) return 2;
            // Exits with 5 and no message when the process is not running as an administrator.
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return 5;
            Dictionary<string, object> manifest = InstallationAt(root, service);
            if (manifest == null) {
                Tell("Рядом с этой программой нет установки GalraRix с таким именем службы. Ничего не удалено.", 0x10);
                return 3;
            }
            string error;
            int code = RunUninstall(root, manifest, out error);
            if (code != 0) {
                // Only the last 1,200 characters of stderr are shown. A 3,000-character error is
                // cut with Substring(1800).
                Tell("Не удалось удалить GalraRix (код " + code + ")." + (error.Length > 0 ? "\n\n" + (error.Length > 1200 ? error.Substring(error.Length - 1200) : error) : "") + "\n\nДождись завершения текущих задач в панели и повтори удаление.", 0x10);
                return code;
            }
            string command = deleteFiles ? DeleteCommand(root) : null;
            if (command != null) {
                Tell("GalraRix удалён. Папка\n" + root + "\nбудет удалена через несколько секунд. Файлы, занятые ещё работающими играми, останутся — удали их вручную после остановки игр.", 0x40);
                // cmd starts only once the message is closed, so its pause outlasts this program and
                // the unelevated parent that waits for it.
                Process.Start(new ProcessStartInfo("cmd.exe", command) {
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
            } else if (deleteFiles) {
                // Reached when deletion was requested but DeleteCommand rejected the root.
                Tell("GalraRix удалён: служба, автозапуск и правила брандмауэра убраны. Папку\n" + root + "\nне удалось удалить автоматически — удали её вручную.", 0x30);
            } else {
                Tell("GalraRix удалён: служба, автозапуск и правила брандмауэра убраны. Файлы сохранены в папке\n" + root, 0x40);
            }
            return 0;
        } catch (Exception ex) {
            Tell("Не удалось удалить GalraRix: " + ex.Message, 0x10);
            return 3;
        }
    }
    [STAThread]
    static int Main(string[] args) {
        // Uninstall modes are routed before the stricter two-argument check below, so
        // --uninstall-elevated can carry a third argument.
        if (args.Length >= 2 && (args[0] == "--uninstall" || args[0] == "--uninstall-elevated"))
            return Uninstall(args);
        if (args.Length != 2 || (args[0] != "--startup" && args[0] != "--check")) return 2;
        try {
            string name = ServiceName(args[1]);
            using (var service = new ServiceController(name)) {
                // Returns 0 when the service is running and 4 otherwise. If no such service
                // exists, reading Status throws and the outer catch returns 3.
                if (args[0] == "--check") return service.Status == ServiceControllerStatus.Running ? 0 : 4;
                try {
                    // Registry.GetValue yields null when the key or value is missing. A Start
                    // value of 2 marks the service as automatic.
                    object start = Registry.GetValue(
                        "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\" + name, "Start", null);
                    EnsureStarted(start is int && (int)start == 2, () => service.Status, () => {
                        service.Start();
                        // A timeout or start failure is swallowed by the inner catch, so the
                        // desktop step below still runs.
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    });
                } catch {
                }
            }
            // Runs after the service step whatever that step's outcome, and its own errors are
            // swallowed, so --startup returns 0 once the name is valid.
            EnsureDesktopAndAutostart();
            return 0;
        } catch {
            return 3;
        }
    }
}
