/*
 * Installs a desktop product on Windows from a single executable. It allows one running copy per
 * session, asks for confirmation when the elevated account differs from the desktop user, and
 * unpacks an embedded payload.zip into a unique temp folder. It then installs the Visual C++
 * runtime when missing, runs the bundled Desktop installer once its SHA-256 matches bundle.json,
 * registers autostart, and runs the bundled Python wizard until it exits. Progress goes through
 * Report to both a small WinForms window and a JSON progress file, and diagnostics go through Log
 * to setup.log; both swallow their own errors. User-facing errors travel as SetupError into Fail,
 * and the temp folder is removed at the end.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Bootstrap
{
    /// <summary>
    /// Caption shared by the progress window and every message box.
    /// </summary>
    private const string Title = "Установка Server Dock";

    /// <summary>
    /// Target of the JSON progress file; null turns off the file half of Report.
    /// </summary>
    private static string progressFile;
    /// <summary>
    /// Progress window controls, set by InitProgressWindow and nulled again by CloseProgressWindow,
    /// so Report can test them for null.
    /// </summary>
    private static Form progressForm;
    private static Label progressLabel;
    private static ProgressBar progressBar;
    /// <summary>
    /// Null until InitLog succeeds; while null, Log does nothing and ShowFailure leaves out the
    /// offer to open the log.
    /// </summary>
    private static string logPath;

    // --- diagnostics log ---------------------------------------------

    // Opens the setup log, dropping it once it grows past 2 MB. Best effort:
    // the installer works without it.
    internal static void InitLog(string directory)
    {
        try
        {
            // Without a directory there is no log, and logPath stays null.
            if (string.IsNullOrEmpty(directory)) return;
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "setup.log");
            try
            {
                FileInfo old = new FileInfo(path);
                // The oversized log is deleted, not truncated, so the next append starts a fresh
                // file; a failed delete just keeps appending.
                if (old.Exists && old.Length > 2 * 1024 * 1024) old.Delete();
            }
            catch { }
            // Assigned only after the size check, so the header line below is the first entry Log
            // writes to a fresh file.
            logPath = path;
            Log("=== Server Dock setup " + Assembly.GetExecutingAssembly()
                .GetName().Version + " on " + Environment.OSVersion.VersionString + " ===");
        }
        catch { logPath = null; }
    }

    // Appends one timestamped line. Never throws.
    internal static void Log(string line)
    {
        // Reads the field once so a concurrent change cannot swap the path between the null check
        // and the write.
        string path = logPath;
        if (path == null || line == null) return;
        try
        {
            // The server start URL carries a one-time secret after '#'.
            line = Regex.Replace(line, @"(https?://(?:127\.0\.0\.1|localhost)(?::\d+)?/)#\S+", "$1#…");
            // Wizard output arrives on reader threads while the main thread also logs, so appends
            // are serialized on one lock.
            lock (logLock)
            {
                // Invariant-culture timestamp and UTF-8 without a BOM keep the log format the same
                // on any locale.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture) + " " + line + Environment.NewLine,
                    new UTF8Encoding(false));
            }
        }
        catch { }
    }

    // Waits for a process while keeping the progress window alive.
    private static bool WaitPumping(Process process, int timeoutMs)
    {
        // Polls every 100 ms and pumps window messages in between; a negative timeout waits
        // without limit. False means the process was still running at the deadline, and it is left
        // running.
        Stopwatch clock = Stopwatch.StartNew();
        while (!process.WaitForExit(100))
        {
            try { Application.DoEvents(); } catch { }
            if (timeoutMs >= 0 && clock.ElapsedMilliseconds > timeoutMs) return false;
        }
        return true;
    }

    // Runs blocking work on a background thread WITHOUT freezing the window.
    private static bool RunPumping(ThreadStart work, int timeoutMs)
    {
        // Returns false when the deadline passes while the worker is still running; the worker is
        // a background thread, so it cannot keep the process alive on exit.
        Thread thread = new Thread(work);
        thread.IsBackground = true;
        thread.Start();
        Stopwatch clock = Stopwatch.StartNew();
        while (!thread.Join(100))
        {
            try { Application.DoEvents(); } catch { }
            if (clock.ElapsedMilliseconds > timeoutMs) return false;
        }
        return true;
    }

    // Formats a byte count as gigabytes with one decimal, rounded up or
    // down as asked. "0,3 ГБ", locale-free.
    internal static string Gigabytes(long bytes, bool roundUp)
    {
        // Works in tenths of a GiB so that one rounding step gives one decimal, e.g. 1 GiB plus
        // one byte gives 10.0000001 tenths, shown as "1,1" rounded up and "1,0" rounded down.
        double tenths = bytes / 1073741824d * 10d;
        double value = (roundUp ? Math.Ceiling(tenths) : Math.Floor(tenths)) / 10d;
        // Formats with the invariant culture and then swaps in a comma, so the result is the same
        // on any system locale.
        return value.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
    }

    // Reports why the files do not fit on `driveRoot`. Null when they do.
    internal static string DiskSpaceProblem(string driveRoot, long needBytes, long freeBytes)
    {
        // Space needed is always rounded up and free space always rounded down, so the message
        // never understates the gap; e.g. 1600 MiB needed shows as "1,6".
        if (freeBytes >= needBytes) return null;
        return "Нужно " + Gigabytes(needBytes, true) + " ГБ на диске " +
            (driveRoot ?? "").TrimEnd('\\') + ", свободно " +
            Gigabytes(freeBytes, false) + " ГБ. Освободи место " +
            "и запусти установщик ещё раз.";
    }

    /// <summary>
    /// Builds the final error dialog; when a log exists it turns into a Yes/No question and Yes
    /// opens the log in Notepad.
    /// </summary>
    private static void ShowFailure(string message)
    {
        string text = message +
            "\n\nЗапусти установщик ещё раз — прогресс сохранён.";
        text += "\nЕсли ошибка повторяется, проверь, не блокирует ли установку антивирус: " +
            "добавь установщик Server Dock в исключения.";
        if (logPath == null)
        {
            MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        text += "\n\nЖурнал установки:\n" + logPath + "\n\nОткрыть журнал?";
        if (MessageBox.Show(text, Title, MessageBoxButtons.YesNo,
            MessageBoxIcon.Error, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
        {
            try { Process.Start("notepad.exe", "\"" + logPath + "\""); }
            catch { }
        }
    }

    // JSON string escaping, to avoid a serializer dependency.
    private static string Json(string value)
    {
        StringBuilder sb = new StringBuilder("\"");
        string text = value ?? "";
        for (int n = 0; n < text.Length; n++)
        {
            char ch = text[n];
            if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
            else if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
            else sb.Append(ch);
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Fixed-size dialog with no close box, so the user cannot close it mid-install; it has a label
    /// and a 0–100 block bar that Report updates.
    /// </summary>
    private static void InitProgressWindow()
    {
        try
        {
            Application.EnableVisualStyles();
            progressForm = new Form();
            progressForm.Text = Title;
            progressForm.Width = 420;
            progressForm.Height = 140;
            progressForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            progressForm.StartPosition = FormStartPosition.CenterScreen;
            progressForm.MaximizeBox = false;
            progressForm.MinimizeBox = false;
            progressForm.ControlBox = false;
            progressLabel = new Label();
            progressLabel.Left = 20;
            progressLabel.Top = 18;
            progressLabel.Width = 365;
            progressLabel.Height = 34;
            progressLabel.Text = "Подготовка установщика Server Dock…";
            progressBar = new ProgressBar();
            progressBar.Left = 20;
            progressBar.Top = 56;
            progressBar.Width = 365;
            progressBar.Height = 22;
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Style = ProgressBarStyle.Blocks;
            progressForm.Controls.Add(progressLabel);
            progressForm.Controls.Add(progressBar);
            progressForm.Show();
            // Gives the form one pass of message processing so it paints before long work starts
            // on this thread.
            Application.DoEvents();
        }
        catch { }
    }

    /// <summary>
    /// Safe to call repeatedly: later calls find null fields and only reset them again.
    /// </summary>
    private static void CloseProgressWindow()
    {
        try
        {
            if (progressForm != null && !progressForm.IsDisposed)
            {
                progressForm.Hide();
                progressForm.Close();
                progressForm.Dispose();
            }
        }
        catch { }
        // Nulling the fields means later Report calls skip the window and only write the progress
        // file.
        progressForm = null;
        progressLabel = null;
        progressBar = null;
    }

    // Shows the staged progress: the native window's text and bar plus
    // the shared progress file. Never throws.
    private static void Report(string stage, int percent, string detail)
    {
        try
        {
            if (progressForm != null && !progressForm.IsDisposed)
            {
                if (progressLabel != null && !string.IsNullOrEmpty(detail)) progressLabel.Text = detail;
                if (progressBar != null)
                {
                    // A percent from 0 to 100 fills the bar; any other value, such as -1 for an
                    // unknown length, switches to an animated marquee.
                    if (percent >= 0 && percent <= 100)
                    {
                        if (progressBar.Style != ProgressBarStyle.Blocks) progressBar.Style = ProgressBarStyle.Blocks;
                        progressBar.Value = percent;
                    }
                    else if (progressBar.Style != ProgressBarStyle.Marquee)
                    {
                        progressBar.Style = ProgressBarStyle.Marquee;
                        progressBar.MarqueeAnimationSpeed = 30;
                    }
                }
                Application.DoEvents();
            }
        }
        catch { }
        // The window part above runs even with no progress file; only the JSON half depends on
        // progressFile.
        if (progressFile == null) return;
        try
        {
            double epoch = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0,
                DateTimeKind.Utc)).TotalSeconds;
            // Schema: format 1, stage, percent (null when negative), detail, and updated as Unix
            // seconds with up to three decimals, e.g.
            // {"format":1,"stage":"extract","percent":40,...}.
            string json = "{\"format\":1,\"stage\":" + Json(stage) +
                ",\"percent\":" + (percent < 0 ? "null" : percent.ToString(CultureInfo.InvariantCulture)) +
                ",\"detail\":" + Json(detail) + ",\"updated\":" +
                epoch.ToString("0.###", CultureInfo.InvariantCulture) + "}";
            // Writes a uniquely named temp file next to the target and then replaces or moves it
            // in, so the progress file is swapped whole rather than rewritten in place.
            Directory.CreateDirectory(Path.GetDirectoryName(progressFile));
            string tmp = progressFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            try
            {
                if (File.Exists(progressFile)) File.Replace(tmp, progressFile, null);
                else File.Move(tmp, progressFile);
            }
            catch
            {
                // A failed swap would leave the uniquely named temp file behind.
                File.Delete(tmp);
            }
        }
        catch { }
    }

    /// <summary>
    /// Finds the first command-line argument of the form name=value (name matched
    /// case-insensitively) and returns the value without surrounding quotes, e.g.
    /// /progress="C:\p.json" gives C:\p.json; null when absent.
    /// </summary>
    private static string Option(string name)
    {
        string[] args = Environment.GetCommandLineArgs();
        for (int n = 0; n < args.Length; n++)
        {
            string arg = args[n];
            if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                return arg.Substring(name.Length + 1).Trim('"');
        }
        return null;
    }

    // Lowercase hex SHA-256 of the file at `filePath`.
    internal static string ComputeSha256Hex(string filePath)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(filePath))
        {
            byte[] hash = sha.ComputeHash(stream);
            StringBuilder hex = new StringBuilder(hash.Length * 2);
            // Two lowercase hex digits per byte, 64 characters for SHA-256, matching the form
            // checked in bundle.json.
            foreach (byte value in hash) hex.Append(value.ToString("x2"));
            return hex.ToString();
        }
    }

    // Recomputes the SHA-256 of `desktopPath` and compares it to desktop.sha256
    // recorded in bundle.json for that exact installer file.
    internal static bool VerifyDesktopSetupSha256(string root, string desktopPath)
    {
        try
        {
            string bundleJson = Path.Combine(root, "bundle.json");
            if (!File.Exists(bundleJson) || !File.Exists(desktopPath)) return false;
            string text = File.ReadAllText(bundleJson, Encoding.UTF8);
            // Takes the first "desktop" object without nested braces and reads its "file" path and
            // a 64-hex-digit "sha256"; a missing file, block or field returns false.
            Match block = Regex.Match(text, @"""desktop""\s*:\s*\{([^{}]*)\}");
            if (!block.Success) return false;
            string inner = block.Groups[1].Value;
            Match file = Regex.Match(inner, @"""file""\s*:\s*""([^""\\]*)""");
            Match sha = Regex.Match(inner, @"""sha256""\s*:\s*""([0-9a-fA-F]{64})""");
            if (!file.Success || !sha.Success) return false;
            // The recorded path is relative to root with forward slashes; it must name the same
            // file as desktopPath (compared case-insensitively) before the hash is compared.
            string expectedPath = Path.GetFullPath(Path.Combine(root,
                file.Groups[1].Value.Replace('/', Path.DirectorySeparatorChar)));
            if (!string.Equals(expectedPath, Path.GetFullPath(desktopPath),
                StringComparison.OrdinalIgnoreCase))
                return false;
            string actualHex = ComputeSha256Hex(desktopPath);
            return string.Equals(actualHex, sha.Groups[1].Value,
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // SID of the account logged on to the interactive desktop, taken from the
    // owner of its shell process. Null when there is no shell to learn from.
    internal static SecurityIdentifier ShellUserSid()
    {
        try
        {
            // Chain: shell window, then its process id, then a limited query handle, then its
            // token, then the token's user SID; any failed step gives null.
            IntPtr shell = GetShellWindow();
            if (shell == IntPtr.Zero) return null;
            uint shellPid;
            GetWindowThreadProcessId(shell, out shellPid);
            if (shellPid == 0) return null;
            IntPtr process = OpenProcess(0x1000, false, shellPid); // query limited
            if (process == IntPtr.Zero) return null;
            try
            {
                IntPtr token;
                if (!OpenProcessToken(process, 0x8, out token)) return null; // query
                try
                {
                    // Both handles are closed in finally blocks even when the WindowsIdentity
                    // constructor throws.
                    using (WindowsIdentity identity = new WindowsIdentity(token)) return identity.User;
                }
                finally { CloseHandle(token); }
            }
            finally { CloseHandle(process); }
        }
        catch { return null; }
    }

    /// <summary>
    /// Resolves the SID to DOMAIN\name for display; when that fails, falls back to the SID string.
    /// </summary>
    internal static string AccountName(SecurityIdentifier sid)
    {
        try
        {
            return ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
        }
        catch { return sid.Value; }
    }

    // The other interactive user, or null when there is none. Only
    // meaningful after elevation: a non-elevated process carries the
    // desktop's own logon session, so its own identity already is the
    // desktop owner and there is nothing to compare against.
    internal static SecurityIdentifier OtherInteractiveUser()
    {
        try
        {
            SecurityIdentifier shell = ShellUserSid();
            SecurityIdentifier ours;
            using (WindowsIdentity me = WindowsIdentity.GetCurrent()) ours = me.User;
            // Null whenever either SID is unknown or both are the same account.
            if (shell == null || ours == null || shell.Equals(ours)) return null;
            return shell;
        }
        catch { return null; }
    }

    internal static string AccountMismatchText(string elevatedAccount, string interactiveAccount)
    {
        return "Установщик получил права администратора от учётной записи «" + elevatedAccount +
            "», а в Windows сейчас работает «" + interactiveAccount + "».\n\n" +
            "Так бывает, когда в окне контроля учётных записей вводят пароль другого " +
            "администратора. Тогда программа Server Dock Desktop, её автозапуск и папка " +
            "установки по умолчанию окажутся в профиле «" + elevatedAccount +
            "», а не «" + interactiveAccount + "».\n\n" +
            "Надёжнее закрыть установщик и запустить его, войдя в Windows под учётной записью " +
            "администратора, либо сначала дать «" + interactiveAccount + "» права администратора.\n\n" +
            "Продолжить установку от имени «" + elevatedAccount + "»?";
    }

    /// <summary>
    /// Returns true without asking when there is no mismatch; otherwise shows a warning whose
    /// default button is No, and logs both the mismatch and the answer.
    /// </summary>
    private static bool ConfirmAccount()
    {
        SecurityIdentifier other = OtherInteractiveUser();
        if (other == null) return true;
        string elevated;
        using (WindowsIdentity me = WindowsIdentity.GetCurrent()) elevated = AccountName(me.User);
        string interactive = AccountName(other);
        Log("Account mismatch: elevated as " + elevated + ", desktop belongs to " + interactive);
        DialogResult answer = MessageBox.Show(AccountMismatchText(elevated, interactive),
            Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        Log(answer == DialogResult.Yes
            ? "The user chose to continue with the elevated account."
            : "The user cancelled because of the account mismatch.");
        return answer == DialogResult.Yes;
    }

    // --- code signatures -------------------------------------------------

    // A failure to open or read the file is reported as a failed check.
    internal static bool HasTrustedSignature(string path)
    {
        // Unmanaged copy of WinTrustFileInfo that WinTrustData points to; freed in finally along
        // with the path string marshaled into it.
        IntPtr fileInfo = IntPtr.Zero;
        try
        {
            WinTrustFileInfo info = new WinTrustFileInfo();
            info.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            info.pcwszFilePath = Path.GetFullPath(path);
            fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            Marshal.StructureToPtr(info, fileInfo, false);

            WinTrustData data = new WinTrustData();
            data.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
            // No UI, no revocation check and no network fetch for revocation data; only a return
            // value of 0 counts as trusted.
            data.dwUIChoice = 2; // WTD_UI_NONE
            data.fdwRevocationChecks = 0; // do not check revocation
            data.dwUnionChoice = 1; // WTD_CHOICE_FILE
            data.pFile = fileInfo;
            data.dwProvFlags = 0x1000 | 0x0010; // CACHE_ONLY_URL_RETRIEVAL | REVOCATION_CHECK_NONE

            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return result == 0;
        }
        catch { return false; }
        finally
        {
            if (fileInfo != IntPtr.Zero)
            {
                try { Marshal.DestroyStructure(fileInfo, typeof(WinTrustFileInfo)); } catch { }
                Marshal.FreeHGlobal(fileInfo);
            }
        }
    }

    // True only when the file has a VALID signature, chains to a Microsoft
    // root and belongs to Microsoft Corporation. Any other outcome is false.
    internal static bool IsMicrosoftSigned(string path)
    {
        try
        {
            // Steps in order: Authenticode trust, then the leaf certificate's simple name and O=
            // subject field, then a chain whose last element must be a root named "Microsoft Root
            // Certificate Authority...". Any failed step gives false.
            if (!HasTrustedSignature(path)) return false;
            X509Certificate2 leaf;
            try { leaf = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); }
            catch { return false; } // CRYPT_E_NOT_FOUND and the like: unsigned
            if (leaf.GetNameInfo(X509NameType.SimpleName, false) !=
                "Microsoft Corporation") return false;
            if (!Regex.IsMatch(leaf.Subject, @"(^|, )O=Microsoft Corporation(,|$)"))
                return false;
            // Revocation is not checked and expired certificates are allowed when the chain is
            // built, so chain.Build reflects structure rather than time validity.
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            try
            {
                // The signature itself was already checked by WinVerifyTrust;
                // the chain is built so the root can be identified.
                X509Certificate2Collection embedded = new X509Certificate2Collection();
                embedded.Import(path);
                chain.ChainPolicy.ExtraStore.AddRange(embedded);
            }
            catch { }
            if (!chain.Build(leaf)) return false;
            // A chain of one element would mean the leaf is its own root, so at least two elements
            // are required.
            if (chain.ChainElements.Count < 2) return false;
            X509Certificate2 root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            return root.GetNameInfo(X509NameType.SimpleName, false)
                .StartsWith("Microsoft Root Certificate Authority", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    // Downloads `url` to `destination`, failing if the payload is larger
    // than `maxBytes` (guards against an unbounded response).
    internal static void Download(string url, string destination, long maxBytes)
    {
        // Both the connect and the read timeouts are 20 s.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "ServerDock-Setup/1.0";
        request.Timeout = 20000;
        request.ReadWriteTimeout = 20000;
        using (WebResponse response = request.GetResponse())
        using (Stream input = response.GetResponseStream())
        using (FileStream output = File.Create(destination))
        {
            byte[] buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                // Counts bytes as they arrive, so a response is stopped once it passes maxBytes,
                // whatever length the server claims; exactly maxBytes is still accepted.
                if (total > maxBytes) throw new IOException("Download is larger than expected");
                output.Write(buffer, 0, read);
            }
        }
    }

    // Grants the Users group read/execute on a file or, inheritably, on a
    // directory tree, so another account can run what was installed here.
    private static void GrantUsersReadExecute(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return;
            if (!File.Exists(path) && !Directory.Exists(path)) return;
            // A directory grant uses (OI)(CI) so files and subfolders inherit read/execute; a file
            // gets a plain grant.
            string grant = Directory.Exists(path)
                ? "*S-1-5-32-545:(OI)(CI)RX"
                : "*S-1-5-32-545:RX";
            ProcessStartInfo info = new ProcessStartInfo("icacls.exe",
                "\"" + path + "\" /grant " + grant);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (Process process = Process.Start(info))
            {
                // Waits at most 15 s for icacls; its exit code is not checked, and any failure is
                // swallowed.
                if (process != null) process.WaitForExit(15000);
            }
        }
        catch { }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    // Thrown for errors whose message is already a sentence a user can act on.
    internal sealed class SetupError : Exception
    {
        /// <summary>
        /// Fail shows the message verbatim, so it must already read as a complete instruction to
        /// the user.
        /// </summary>
        public SetupError(string message) : base(message) { }
    }

    /// <summary>
    /// Field order and sizes mirror the native WinVerifyTrust data structure; cbStruct is set from
    /// this layout, so reordering fields breaks the call.
    /// </summary>
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Unicode layout so pcwszFilePath marshals as a wide string, as WinVerifyTrust expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Last extraction percent shown; starts at -1 so the first report happens once the percent
    /// reaches 1.
    /// </summary>
    private static int lastPercent = -1;

    private static readonly object logLock = new object();

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Common error exit: sets exit code 1, closes the window so the dialog is not hidden behind
    /// it, logs, writes an "error" stage with unknown percent to the progress file, then shows the
    /// dialog.
    /// </summary>
    private static void Fail(string message)
    {
        Environment.ExitCode = 1;
        CloseProgressWindow();
        Log("ERROR: " + message);
        Report("error", -1, message);
        ShowFailure(message);
    }

    [STAThread]
    private static void Main()
    {
        bool created;
        // The Local\ prefix makes the mutex per logon session, so a second copy in the same
        // session shows a notice and exits.
        using (Mutex singleInstance = new Mutex(true, @"Local\ServerDockInstallerSetupMutex", out created))
        {
        if (!created)
        {
            MessageBox.Show("Установщик Server Dock уже запущен. Дождитесь открытия мастера установки.",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        InitLog(string.IsNullOrEmpty(localData) ? null : Path.Combine(localData, "ServerDock"));
        progressFile = Option("/progress");
        // A /progress value is accepted only when it is an absolute path ending in .json;
        // otherwise the default under LocalApplicationData is used, or none if that folder is
        // unknown.
        if (string.IsNullOrEmpty(progressFile) || !Path.IsPathRooted(progressFile) ||
            !progressFile.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            progressFile = string.IsNullOrEmpty(localData) ? null
                : Path.Combine(localData, "ServerDock", "setup-progress.json");
        }
        // /nodesktop also suppresses the progress window below.
        bool skipDesktop = Array.Exists(Environment.GetCommandLineArgs(),
            a => a.Equals("/nodesktop", StringComparison.OrdinalIgnoreCase));

        // Cancelling on an account mismatch exits with code 1223 before anything is unpacked.
        if (!ConfirmAccount())
        {
            Environment.ExitCode = 1223; // ERROR_CANCELLED
            Report("error", -1, "Установка отменена.");
            return;
        }
        // Computed again for EnsureDesktopAutostart; null when the elevated and desktop accounts
        // match.
        SecurityIdentifier otherUser = OtherInteractiveUser();

        if (!skipDesktop) InitProgressWindow();
        // A random folder name keeps parallel or leftover runs apart; the prefix is what the
        // cleanup in finally checks before deleting.
        string root = Path.Combine(Path.GetTempPath(), "ServerDock-Setup-" +
            Guid.NewGuid().ToString("N"));
        try
        {
            // Extract the payload.
            Report("extract", 0, "Распаковка установщика…");
            using (Stream payload = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("payload.zip"))
            {
                if (payload == null)
                    throw new SetupError("Файл установщика повреждён: в нём нет встроенного пакета. Скачай установщик заново с downloads.example.");
                using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    long totalBytes = 0;
                    // Sums uncompressed sizes; the check below demands twice that, e.g. 800 MB
                    // unpacked needs 1600 MB free on the temp drive.
                    foreach (ZipArchiveEntry entry in archive.Entries) totalBytes += entry.Length;
                    // Refuse early with an actionable message rather than failing
                    // mid-extract with "There is not enough space on the disk".
                    // Two times the unpacked size, computed from the archive.
                    string drive = Path.GetPathRoot(root);
                    if (!string.IsNullOrEmpty(drive))
                    {
                        long free = long.MaxValue;
                        // If free space cannot be read, it counts as unlimited and the check
                        // passes.
                        try { free = new DriveInfo(drive).AvailableFreeSpace; } catch { }
                        string problem = DiskSpaceProblem(drive, totalBytes * 2, free);
                        if (problem != null) throw new SetupError(problem);
                    }
                    Directory.CreateDirectory(root);
                    Log("Unpacking " + archive.Entries.Count + " files (" + totalBytes / (1024 * 1024) +
                        " MB) to " + root);
                    long doneBytes = 0;
                    int batch = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Rejects any entry whose full path falls outside root, for example
                        // through "..", before anything is written for it.
                        string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                        if (!target.StartsWith(root + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase))
                            throw new SetupError("Файл установщика повреждён: в пакете недопустимый путь. Скачай установщик заново с downloads.example.");
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Entries ending in "/" are folders: their directory was just created, and
                        // there is nothing to copy.
                        if (entry.FullName.EndsWith("/")) continue;
                        using (Stream input = entry.Open())
                        using (FileStream output = File.Create(target)) input.CopyTo(output);
                        doneBytes += entry.Length;
                        // A zero-byte archive counts as 100%. Reports happen only on a rise of at
                        // least 2 points or at 100; on the other files, every 64th one still pumps
                        // messages so the window stays responsive.
                        int percent = totalBytes > 0 ? (int)(doneBytes * 100 / totalBytes) : 100;
                        if (percent >= lastPercent + 2 || percent == 100)
                        {
                            lastPercent = percent;
                            Report("extract", percent, "Распаковка: " + doneBytes / (1024 * 1024) +
                                " из " + Math.Max(1, totalBytes / (1024 * 1024)) + " МБ");
                        }
                        else if (++batch % 64 == 0)
                        {
                            try { Application.DoEvents(); } catch { }
                        }
                    }
                }
            }

            // Visual C++ runtime for the bundled tools.
            EnsureVcRedist(root);

            // Server Dock Desktop, when its installer is bundled and
            // /nodesktop was not given.
            string desktopSetup = Path.Combine(root, "desktop", "ServerDock-Desktop-setup.exe");
            // Runs only when the bundle contains the Desktop installer and /nodesktop was not
            // given.
            if (File.Exists(desktopSetup) && !skipDesktop)
            {
                // A hash mismatch aborts the whole install; a failed or slow Desktop setup below
                // is only logged.
                if (!VerifyDesktopSetupSha256(root, desktopSetup))
                    throw new SetupError("Файл установщика повреждён: контрольная сумма программы Server Dock Desktop не совпадает с записанной в пакете. Скачай установщик заново с downloads.example.");
                Report("desktop", -1, "Установка программы Server Dock Desktop…");
                try
                {
                    using (Process setup = Process.Start(new ProcessStartInfo(desktopSetup, "/S")
                        { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        // Runs silently and waits up to 180 s with the window pumping; on timeout
                        // it continues and leaves the installer running.
                        if (WaitPumping(setup, 180000))
                            Log("Server Dock Desktop setup exit code " + setup.ExitCode);
                        else Log("Server Dock Desktop setup is still running after 180 s; continuing.");
                    }
                }
                catch (Exception error)
                {
                    Log("Server Dock Desktop setup failed: " + error);
                }
            }

            // Runs whether or not a Desktop installer was bundled, since an earlier install may
            // already be present.
            EnsureDesktopAutostart(otherUser);

            // Hand over to the wizard and wait.
            Report("wizard-start", -1, "Запуск мастера установки…");
            string python = Path.Combine(root, "runtime", "pythonw.exe");
            string wizard = Path.Combine(root, "app", "setup_wizard.py");
            // Both files come from the payload; missing now means something removed them after
            // extraction.
            if (!File.Exists(python) || !File.Exists(wizard))
                throw new SetupError("Файлы установщика пропали сразу после распаковки. Обычно их удаляет антивирус.");
            ProcessStartInfo start = new ProcessStartInfo(python);
            // -B stops Python writing bytecode files into the temp tree; the wizard gets the
            // bundle folder and, when there is one, the same progress file path.
            start.Arguments = "-B \"" + wizard + "\" --bundle \"" + root + "\"" +
                (progressFile != null ? " --progress \"" + progressFile + "\"" : "");
            start.WorkingDirectory = root;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            start.StandardErrorEncoding = Encoding.UTF8;
            start.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            start.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
            using (Process wizardProcess = new Process())
            {
                wizardProcess.StartInfo = start;
                // Each line of the wizard's stdout and stderr goes to the log with a [wizard]
                // prefix; a null Data marks the end of a stream.
                wizardProcess.OutputDataReceived += delegate(object sender,
                    DataReceivedEventArgs line) { if (line.Data != null) Log("[wizard] " + line.Data); };
                wizardProcess.ErrorDataReceived += delegate(object sender,
                    DataReceivedEventArgs line) { if (line.Data != null) Log("[wizard] " + line.Data); };
                wizardProcess.Start();
                wizardProcess.BeginOutputReadLine();
                wizardProcess.BeginErrorReadLine();
                // Closed once the wizard has started, so only the wizard's own window remains;
                // later Report calls write only the file.
                CloseProgressWindow();
                // Waits for the wizard without pumping messages, since the window is gone; the
                // asynchronous readers keep draining output meanwhile.
                while (!wizardProcess.WaitForExit(500)) { } // keeps reading output
                Thread.Sleep(300); // let the asynchronous output readers drain
                int exitCode = wizardProcess.ExitCode;
                Log("Wizard exit code " + exitCode);
                // Any nonzero wizard exit code becomes a SetupError naming the code.
                if (exitCode != 0)
                    throw new SetupError("Установка Server Dock не была завершена (код " +
                        exitCode + ").");
            }
            Report("closed", 100, "Мастер установки закрыт.");
        }
        catch (SetupError error)
        {
            // SetupError text is already written for the user and is shown unchanged.
            Fail(error.Message);
        }
        // An installer-shaped failure is an installer-shaped problem; the user
        // is owed a sentence that names what to do, not a .NET stack trace.
        catch (InvalidDataException error)
        {
            // InvalidDataException here comes from reading a damaged zip; the log keeps the
            // details and the user is told to download again.
            Log(error.ToString());
            Fail("Файл установщика повреждён или скачан не полностью. " +
                "Скачай установщик заново с downloads.example.");
        }
        catch (Exception error)
        {
            Log(error.ToString());
            Fail("Установка Server Dock не была завершена из-за ошибки.\n\n" +
                "Техническая причина: " + error.Message);
        }
        finally
        {
            // The temporary tree is removed once the wizard has exited.
            CloseProgressWindow();
            try
            {
                // Deletes only a folder under the temp path whose name has the setup prefix, so a
                // bad root value cannot remove anything else.
                if (root.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase) &&
                    Path.GetFileName(root).StartsWith("ServerDock-Setup-"))
                    Directory.Delete(root, true);
            }
            catch { }
        }
        }
    }

    /// <summary>
    /// Registers the Desktop app to start minimized at logon for the elevated account and, when it
    /// differs, for the desktop user; an existing Run value is never overwritten, and every error
    /// is only logged.
    /// </summary>
    private static void EnsureDesktopAutostart(SecurityIdentifier otherUser)
    {
        // Once the Desktop app has set up its own autostart, leave it alone.
        try
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrEmpty(appData))
            {
                string settingsPath = Path.Combine(appData, "net.server-dock.desktop",
                    "settings.json");
                if (File.Exists(settingsPath))
                {
                    string settingsText = File.ReadAllText(settingsPath, Encoding.UTF8);
                    // Matches the flag with or without a space after the colon; once the app has
                    // set up its own autostart, nothing is registered.
                    if (settingsText.IndexOf("\"autostart_initialized\": true",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                        settingsText.IndexOf("\"autostart_initialized\":true",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                        return;
                }
            }

            string desktopExe = null;
            // Prefers the InstallLocation from this account's uninstall entry and falls back to
            // the default folder under LocalApplicationData; the path is used only if the EXE
            // exists.
            using (RegistryKey existingUninstall = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Server Dock Desktop"))
            {
                string installLoc = existingUninstall != null
                    ? existingUninstall.GetValue("InstallLocation") as string : null;
                if (!string.IsNullOrEmpty(installLoc))
                {
                    string candidate = Path.Combine(installLoc.Trim('"'), "ServerDockDesktop.exe");
                    if (File.Exists(candidate)) desktopExe = candidate;
                }
            }
            if (desktopExe == null)
            {
                string localAppData = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(localAppData))
                {
                    string candidate = Path.Combine(localAppData,
                        "Server Dock Desktop", "ServerDockDesktop.exe");
                    if (File.Exists(candidate)) desktopExe = candidate;
                }
            }
            if (desktopExe != null)
            {
                // When the desktop belongs to another user, let Users read and
                // run the Desktop EXE installed in this account.
                if (otherUser != null)
                {
                    string desktopDir = Path.GetDirectoryName(desktopExe);
                    GrantUsersReadExecute(desktopDir);
                    GrantUsersReadExecute(desktopExe);
                }

                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (run != null && run.GetValue("ServerDockDesktop") == null) {
                        run.SetValue("ServerDockDesktop",
                            "\"" + desktopExe + "\" --minimized", RegistryValueKind.String);
                    }
                }
            }

            // The interactive desktop owns its own tray registration. This matters
            // after a UAC password-mode elevation where the elevated token is an
            // administrator account different from the user who sees the desktop.
            if (otherUser == null) return;
            string sid = otherUser.Value;
            string otherLocalAppData = null;
            // Reads the other user's LOCALAPPDATA from their Volatile Environment key under
            // HKEY_USERS; without a rooted value, or with no EXE there, that user gets no Run
            // entry.
            using (RegistryKey environment = Registry.Users.OpenSubKey(sid + @"\Volatile Environment"))
            {
                if (environment != null) otherLocalAppData = environment.GetValue("LOCALAPPDATA") as string;
            }
            if (string.IsNullOrEmpty(otherLocalAppData) || !Path.IsPathRooted(otherLocalAppData)) return;
            string otherDesktopExe = Path.Combine(otherLocalAppData, "Server Dock Desktop", "ServerDockDesktop.exe");
            if (!File.Exists(otherDesktopExe)) return;
            using (RegistryKey run = Registry.Users.CreateSubKey(sid +
                @"\Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (run != null && run.GetValue("ServerDockDesktop") == null) {
                    run.SetValue("ServerDockDesktop", "\"" + otherDesktopExe + "\" --minimized",
                        RegistryValueKind.String);
                }
            }
        }
        catch (Exception error)
        {
            Log("Desktop autostart was not registered: " + error.Message);
        }
    }

    // Visual C++ 2015-2022 Redistributable, version 14.40.33810 or newer;
    // with `requireDll` its runtime DLLs must also be in System32.
    private static bool HasFreshVcRedist(string subKey, bool requireDll)
    {
        try
        {
            // With requireDll, all three runtime DLLs must also exist in the System folder before
            // the registry is consulted.
            if (requireDll)
            {
                string sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
                if (!File.Exists(Path.Combine(sys32, "vcruntime140.dll"))
                    || !File.Exists(Path.Combine(sys32, "vcruntime140_1.dll"))
                    || !File.Exists(Path.Combine(sys32, "msvcp140.dll"))) return false;
            }
            // Opened in the 64-bit view; the x86 key is reached through its WOW6432Node path
            // inside that view.
            RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry64);
            try
            {
                using (RegistryKey k = view.OpenSubKey(subKey))
                {
                    if (k == null) return false;
                    object installed = k.GetValue("Installed");
                    object major = k.GetValue("Major");
                    object minor = k.GetValue("Minor");
                    object bld = k.GetValue("Bld");
                    // Requires Installed = 1 and Major = 14; then Minor above 40 passes with any
                    // build, and Minor 40 needs Bld of at least 33810. E.g. 14.40.33810 and
                    // 14.41.0 pass, 14.39.99999 fails. Values that are not DWORDs fail.
                    if (installed is int && ((int)installed) == 1
                        && major is int && ((int)major) == 14
                        && minor is int && ((((int)minor) > 40)
                            || (((int)minor) == 40 && bld is int && ((int)bld) >= 33810)))
                        return true;
                }
            }
            finally { view.Close(); }
        }
        catch { }
        return false;
    }

    private static void EnsureVcRedist(string root)
    {
        // The x64 check also requires the DLLs; the x86 check reads only the registry.
        bool needX64 = !HasFreshVcRedist(
            @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", true);
        bool needX86 = !HasFreshVcRedist(
            @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86", false);
        if (!needX64 && !needX86) return;
        Report("vcredist", -1, "Установка Microsoft Visual C++ 2015–2022 Redistributable…");
        // Turns on TLS 1.2 for the downloads; a failure is ignored.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        catch { }
        // One row per architecture: name, download URL and a "1"/"0" flag telling whether it is
        // needed.
        string[,] downloads = {
            { "x64", "https://aka.ms/vs/17/release/vc_redist.x64.exe", needX64 ? "1" : "0" },
            { "x86", "https://aka.ms/vs/17/release/vc_redist.x86.exe", needX86 ? "1" : "0" }
        };
        for (int index = 0; index < 2; index++)
        {
            // Each architecture is handled on its own: a download failure, a timeout, a bad
            // signature or a setup error is logged, and the loop moves to the next one without
            // failing the install.
            if (!"1".Equals(downloads[index, 2])) continue;
            string arch = downloads[index, 0];
            string url = downloads[index, 1];
            string installer = Path.Combine(root, "vc_redist." + arch + ".exe");
            try
            {
                // The download runs on a worker thread while the pump keeps
                // the progress window responsive.
                Report("vcredist", -1, "Скачивание Visual C++ (" + arch + ")…");
                string downloadFailure = null;
                // Download limit is 96 MiB and the wait is 300 s; the lambda reports errors
                // through downloadFailure because an exception on the worker thread would not
                // reach this thread.
                if (!RunPumping(delegate() {
                        try { Download(url, installer, 96L * 1024 * 1024); }
                        catch (Exception error) { downloadFailure = error.Message; }
                    }, 300000) || downloadFailure != null)
                {
                    Log("Visual C++ " + arch + " was not downloaded: " +
                        (downloadFailure != null ? downloadFailure : "timeout"));
                    continue;
                }
                // The installer only runs with a valid Microsoft signature.
                if (!IsMicrosoftSigned(installer))
                {
                    Log("Visual C++ " + arch + " was skipped: the download has no valid Microsoft signature.");
                    continue;
                }
                Report("vcredist", -1, "Установка Visual C++ (" + arch + ")…");
                // Runs quietly and without a reboot, waiting up to 300 s; the exit code is only
                // logged.
                using (Process setup = Process.Start(new ProcessStartInfo(installer,
                    "/install /quiet /norestart")
                    { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (WaitPumping(setup, 300000))
                        Log("Visual C++ " + arch + " setup exit code " + setup.ExitCode);
                    else Log("Visual C++ " + arch + " setup is still running after 300 s; continuing.");
                }
            }
            catch (Exception error)
            {
                Log("Visual C++ " + arch + " step failed: " + error.Message);
            }
        }
    }
}
