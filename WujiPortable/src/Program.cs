/*
 * Unpacks a zip payload appended to its own executable into a per-version folder under local
 * application data, then starts the main program from there. Main reads the footer at the end of
 * the running file and builds the target paths plus an identity string from the version and the
 * file length. A named mutex lets only the first instance extract; later instances poll until the
 * marker file holds the same identity. Extraction copies the zip bytes to a temp file, unpacks
 * them and writes the marker last, so a matching marker means the unpack finished.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Threading;

internal static class Program
{
    private const string Magic = "WUJIBAG8";
    /// <summary>
    /// Footer layout by byte offset: 0–7 is the zip start as Int64, 8–11 is the version length as
    /// Int32, 12–23 is the padded version text, and 24–31 is the magic.
    /// </summary>
    private const int FooterSize = 32;
    private const string AppFolderName = "无极号码魔方处理器";
    private const string MainExeName = "无极号码魔方处理器.exe";
    private const string PayloadMarker = ".wuji-processor-payload-ver";
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so instances in other
    /// sessions don't wait on each other.
    /// </summary>
    private const string HostMutexName = @"Local\WujiProcessor.PortableHost.v109";
    private const int WaitOtherMs = 90000;

    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        bool first;
        // first is true only for the instance that created the mutex, which owns it while Main
        // runs.
        using (var mutex = new Mutex(true, HostMutexName, out first))
        {
            try
            {
                // 单进程：多次双击只启动/等待同一个实例，绝不运行多个
                string self = Application.ExecutablePath;
                long offset;
                string version;
                if (!TryReadFooter(self, out offset, out version))
                {
                    MessageBox.Show("这不是完整的免安装单文件版。\n请重新下载免安装版。", AppFolderName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }

                string targetRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName, "portable", version);
                string marker = Path.Combine(targetRoot, PayloadMarker);
                string appExe = Path.Combine(targetRoot, MainExeName);
                string webView2Installer = Path.Combine(targetRoot, "runtime", "webview2", "MicrosoftEdgeWebview2Setup.exe");
                // File length is part of the identity, so a rebuilt package with the same version
                // but another size (e.g. "1.0.9:10000032" vs "1.0.9:10000064") forces a fresh
                // unpack.
                string payloadIdentity = version + ":" + new FileInfo(self).Length;

                // 已有其他窗口正在准备/运行：不重复，只等当前完成
                if (!first)
                {
                    // Only the owning instance extracts; this one waits for a matching marker and
                    // then starts the main program itself.
                    if (WaitForPayloadReady(appExe, marker, webView2Installer, payloadIdentity))
                        return LaunchMain(appExe, targetRoot);
                    MessageBox.Show("程序正在准备，请稍后再打开。", AppFolderName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 1;
                }

                if (!IsPayloadReady(appExe, marker, webView2Installer, payloadIdentity))
                {
                    using (var splash = new Form())
                    {
                        splash.Text = AppFolderName;
                        splash.StartPosition = FormStartPosition.CenterScreen;
                        splash.FormBorderStyle = FormBorderStyle.None;
                        splash.MaximizeBox = false; splash.MinimizeBox = false;
                        splash.ClientSize = new Size(520, 220);
                        splash.BackColor = Color.FromArgb(18, 16, 12);
                        splash.TopMost = true;
                        var label = new Label
                        {
                            Dock = DockStyle.Fill,
                            TextAlign = ContentAlignment.MiddleCenter,
                            Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold),
                            ForeColor = Color.FromArgb(232, 212, 139),
                            BackColor = Color.FromArgb(18, 16, 12),
                            Text = "无极号码魔方处理器\n首次打开，正在准备程序文件\n只需这一次\n官方网站：numbercube.example"
                        };
                        splash.Controls.Add(label);
                        splash.Show();
                        // DoEvents lets the splash paint before the blocking extraction runs on
                        // this same thread.
                        Application.DoEvents();
                        PreparePayload(self, offset, targetRoot, marker, payloadIdentity);
                        splash.Close();
                    }
                }

                // PreparePayload returns no result, so this existence check is the success test;
                // extraction errors throw and reach the catch below.
                if (!File.Exists(appExe))
                {
                    MessageBox.Show("程序文件准备失败，未找到主程序。", AppFolderName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }

                return LaunchMain(appExe, targetRoot);
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动失败：\n" + ex.Message, AppFolderName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    private static bool IsPayloadReady(string appExe, string marker, string webView2Installer, string payloadIdentity)
    {
        // The marker is trimmed and compared ordinally, so a marker left by another version or
        // package size counts as not ready.
        return File.Exists(appExe)
            && File.Exists(marker)
            && File.Exists(webView2Installer)
            && string.Equals(ReadTextSafe(marker), payloadIdentity, StringComparison.Ordinal);
    }

    private static bool WaitForPayloadReady(string appExe, string marker, string webView2Installer, string payloadIdentity)
    {
        DateTime until = DateTime.UtcNow.AddMilliseconds(WaitOtherMs);
        // Polls every 400 ms and pumps messages meanwhile; the final check after the deadline
        // catches a marker written during the last sleep.
        while (DateTime.UtcNow < until)
        {
            if (IsPayloadReady(appExe, marker, webView2Installer, payloadIdentity)) return true;
            Thread.Sleep(400);
            Application.DoEvents();
        }
        return IsPayloadReady(appExe, marker, webView2Installer, payloadIdentity);
    }

    private static int LaunchMain(string appExe, string targetRoot)
    {
        var psi = new ProcessStartInfo();
        psi.FileName = appExe;
        psi.WorkingDirectory = targetRoot;
        psi.UseShellExecute = true;
        // With UseShellExecute, the runas verb requests elevation through a UAC prompt; declining
        // it makes Process.Start throw, and Main then reports a startup failure.
        psi.Verb = "runas";
        Process.Start(psi);
        return 0;
    }

    private static void PreparePayload(string self, long zipOffset, string targetRoot, string marker, string payloadIdentity)
    {
        if (Directory.Exists(targetRoot))
        {
            // Old contents are removed so the unpack starts from an empty folder; a failed delete
            // is swallowed here.
            try { Directory.Delete(targetRoot, true); } catch { }
        }
        Directory.CreateDirectory(targetRoot);

        string tempZip = Path.Combine(Path.GetTempPath(), "wuji-payload-" + Guid.NewGuid().ToString("n") + ".zip");
        try
        {
            using (var input = File.OpenRead(self))
            using (var output = File.Create(tempZip))
            {
                input.Seek(zipOffset, SeekOrigin.Begin);
                // The payload runs from the footer's offset up to the footer, e.g. a length of
                // 10,000,032 and an offset of 2,000,000 give 8,000,000 bytes.
                long remaining = input.Length - zipOffset - FooterSize;
                if (remaining <= 0) throw new InvalidOperationException("免安装包数据损坏。");
                // 256 KiB buffer; the Min keeps each read within the remaining payload, so no
                // footer bytes are copied.
                byte[] buffer = new byte[1 << 18];
                while (remaining > 0)
                {
                    int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (n <= 0) break;
                    output.Write(buffer, 0, n);
                    remaining -= n;
                }
            }

            ZipFile.ExtractToDirectory(tempZip, targetRoot);
            // Written only after a full unpack, which is what IsPayloadReady and waiting instances
            // rely on.
            File.WriteAllText(marker, payloadIdentity, Encoding.UTF8);
        }
        finally
        {
            // The temp zip is removed whether or not extraction succeeded, and delete errors are
            // ignored.
            try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
        }
    }

    private static string ReadTextSafe(string path)
    {
        // Any read error yields an empty string, which never equals an identity because every
        // identity contains a colon.
        try { return File.ReadAllText(path).Trim(); } catch { return ""; }
    }

    private static bool TryReadFooter(string path, out long zipOffset, out string version)
    {
        zipOffset = 0;
        // These defaults are what the out parameters hold whenever the footer is rejected.
        version = "0";
        using (var fs = File.OpenRead(path))
        {
            if (fs.Length < FooterSize) return false;
            fs.Seek(-FooterSize, SeekOrigin.End);
            byte[] footer = new byte[FooterSize];
            if (fs.Read(footer, 0, FooterSize) != FooterSize) return false;
            string magic = Encoding.ASCII.GetString(footer, 24, 8);
            if (magic != Magic) return false;
            zipOffset = BitConverter.ToInt64(footer, 0);
            int len = BitConverter.ToInt32(footer, 8);
            // The version text must fit the 12-byte field between offsets 12 and 24.
            if (len <= 0 || len > 12) return false;
            // Trims the NUL or space padding that fills the rest of the field.
            version = Encoding.ASCII.GetString(footer, 12, len).Trim('\0', ' ');
            if (string.IsNullOrEmpty(version)) return false;
            // The zip must start after byte 0 and before the footer, e.g. offset 2,000,000 in a
            // 10,000,032-byte file passes.
            if (zipOffset <= 0 || zipOffset >= fs.Length - FooterSize) return false;
            return true;
        }
    }
}
