/*
 * Installs and starts a local service. It asks a loopback HTTP status endpoint which version is
 * running and does work only when that differs from its own Version constant. If a different,
 * nonempty version answers, it stops with exit code 5. If nothing answers, it writes the embedded
 * resources to disk, records a receipt with the script's SHA-256 hash, launches the script through
 * hidden PowerShell and polls the same endpoint until the new version reports itself. An exception
 * becomes an error dialog and exit code 1; success, including a matching version already running,
 * returns 0.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

internal static class Setup
{
    /// <summary>
    /// Compared case-insensitively with the version the status endpoint reports; a match skips
    /// installation entirely.
    /// </summary>
    private const string Version = "1.0.0-rc14";

    [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LAN-Share-Tool");
            string sourceDirectory = Path.Combine(root, "src");
            string webDirectory = Path.Combine(root, "web");
            // CreateDirectory does nothing when the folder already exists, so reruns work; the
            // folders must exist before ExtractResource writes into them.
            Directory.CreateDirectory(sourceDirectory);
            Directory.CreateDirectory(webDirectory);

            // Empty means no service answered or its reply had no readable version, which is the
            // only case that goes on to install.
            string runningVersion = ReadRunningVersion();
            if (!string.Equals(runningVersion, Version, StringComparison.OrdinalIgnoreCase))
            {
                // A different version is still answering, so the files are left untouched until
                // the user stops it.
                if (!string.IsNullOrEmpty(runningVersion))
                {
                    MessageBox.Show("目前仍有舊版本本機服務正在執行（" + runningVersion + "）。\r\n\r\n請先在 Windows 系統匣的工具圖示按右鍵，選擇「結束本機服務」，再重新執行此安裝檔。", "請先結束舊版本", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 5;
                }

                string script = Path.Combine(root, "LANShare.LocalAgent.ps1");
                string module = Path.Combine(sourceDirectory, "LANShare.LanShare.Core.psm1");
                ExtractResource("LANShare.LocalAgent.ps1", script);
                ExtractResource("LANShare.LanShare.Core.psm1", module);
                ExtractResource("LANShare.Uninstall.ps1", Path.Combine(root, "Uninstall.ps1"));
                ExtractResource("LANShare.Web.index.html", Path.Combine(webDirectory, "index.html"));
                ExtractResource("LANShare.Web.app.js", Path.Combine(webDirectory, "app.js"));
                ExtractResource("LANShare.Web.styles.css", Path.Combine(webDirectory, "styles.css"));

                // Hashed from the file on disk after extraction, so the receipt matches the script
                // that is actually launched.
                string hash;
                using (FileStream stream = File.OpenRead(script))
                using (SHA256 sha256 = SHA256.Create())
                    hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");

                // GetDownloadsPath returns an empty string when the shell lookup fails, so
                // Downloads can be empty in the receipt.
                var receipt = new { Product = "LAN-Share-Tool", Version = Version, LocalAgentScriptPath = script, LocalAgentScriptSha256 = hash, Downloads = GetDownloadsPath() };
                File.WriteAllText(Path.Combine(root, "install-receipt.json"), new JavaScriptSerializer().Serialize(receipt), new UTF8Encoding(true));
                ExtractResource("LANShare.KnownInstallers.json", Path.Combine(root, "known-installers.json"));

                var startInfo = new ProcessStartInfo()
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"",
                    WorkingDirectory = Path.GetTempPath(),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // The process is not awaited; readiness is judged only by the status endpoint
                // reporting this Version.
                Process.Start(startInfo);
                bool started = false;
                // Twenty 500 ms sleeps give at least 10 seconds of waiting, plus up to each
                // request's 800 ms timeouts, before the start is treated as failed.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    Thread.Sleep(500);
                    if (string.Equals(ReadRunningVersion(), Version, StringComparison.OrdinalIgnoreCase)) { started = true; break; }
                }
                if (!started) throw new InvalidOperationException("服務未能在預期時間內啟動。請確認舊版本已結束，或重新以系統管理員身分執行。");
            }

            return 0;
        }
        catch (Exception error)
        {
            MessageBox.Show("本機服務無法安裝或啟動：\r\n" + error.Message, "LAN-Share-Tool", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static string ReadRunningVersion()
    {
        try
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:27421/v1/status");
            // Proxy is null so the loopback request goes straight to the local port; the short
            // timeouts keep each probe brief.
            request.Method = "GET"; request.Timeout = 800; request.ReadWriteTimeout = 800; request.Proxy = null;
            using (WebResponse response = request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string body = reader.ReadToEnd();
                // A plain text scan rather than JSON parsing: for
                // {"version":"1.0.0-rc14","ok":true} it finds the key, skips past it and returns
                // the text up to the next quote, 1.0.0-rc14; a space after the colon makes it
                // return empty.
                const string key = "\"version\":\"";
                int start = body.IndexOf(key, StringComparison.OrdinalIgnoreCase); if (start < 0) return string.Empty;
                start += key.Length; int end = body.IndexOf('"', start); return end > start ? body.Substring(start, end - start) : string.Empty;
            }
        }
        catch { return string.Empty; }
    }

    private static string GetDownloadsPath()
    {
        var folderId = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        IntPtr pointer;
        // A nonzero result is treated as failure and yields an empty string.
        if (SHGetKnownFolderPath(ref folderId, 0, IntPtr.Zero, out pointer) != 0) return string.Empty;
        // The shell-allocated buffer is copied into a managed string, then freed in finally.
        try { return Marshal.PtrToStringUni(pointer); }
        finally { Marshal.FreeCoTaskMem(pointer); }
    }

    private static void ExtractResource(string resourceName, string destination)
    {
        // FileMode.Create overwrites existing files, so a reinstall replaces them; a missing
        // resource throws, and Main shows that as an error dialog.
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
        {
            if (input == null) throw new InvalidOperationException("安裝資源遺失：" + resourceName);
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                input.CopyTo(output);
        }
    }
}
