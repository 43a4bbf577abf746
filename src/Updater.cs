using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Core
{
    /// <summary>
    /// Mekanisme pembaruan aplikasi: mengunduh paket versi terbaru (zip) lewat HTTPS,
    /// memverifikasi SHA256, lalu mengganti file-file aplikasi dengan skrip
    /// batch yang berjalan SETELAH aplikasi ditutup dan otomatis membuka versi baru.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class Updater
    {
        // File pelacak berkas aplikasi. Dibuat saat pembaruan agar file versi lama yang
        // tidak lagi dipakai versi baru (mis. g-mouse.json) bisa dihapus bersih.
        private const string ManifestName = "update-manifest.txt";

        // File data pengguna yang TIDAK boleh ditimpa saat update.
        private static readonly string[] PreservedFiles = ["g-macro.json"];

        /// <summary>Bandingkan versi "2.4.3" vs "2.4.2" (mendukung format 2.4.3 & 2.4.3.0).</summary>
        public static bool IsNewerVersion(string latest, string current)
        {
            // A missing build or revision counts as 0, so 2.4.3.0 equals 2.4.3.
            static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
            if (Version.TryParse(latest.Trim(), out var lv) && Version.TryParse(current.Trim(), out var cv))
                return Full(lv) > Full(cv);
            // If either string does not parse as a Version, any difference counts as newer.
            return !string.Equals(latest.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unduh paket, verifikasi, dan mulai pemasang di latar belakang.
        /// Mengembalikan null bila pemasang berhasil dimulai (aplikasi sebaiknya ditutup),
        /// atau pesan error bila gagal.
        /// </summary>
        public static async Task<string?> DownloadAndStartAsync(IWin32Window? owner, string downloadUrl, string sha256, string version)
        {
            // Only folders older than 6 hours are removed, so a folder whose script may still be
            // running is left alone.
            CleanupOldTempFolders();
            // The GUID gives each attempt its own folder.
            var workDir = Path.Combine(Path.GetTempPath(), "G-Macro-Update-" + Guid.NewGuid().ToString("N"));

            // The using declaration disposes the form, and with it the CTS, on every return path.
            using var progressForm = new UpdateProgressForm(version);
            try
            {
                // Hanya terima unduhan HTTPS.
                if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri)
                    || uri.Scheme != Uri.UriSchemeHttps)
                    return "Link download tidak valid (harus HTTPS).";

                // Paket hanya dipasang bila SHA256-nya tersedia untuk diverifikasi.
                if (string.IsNullOrWhiteSpace(sha256))
                    return "SHA256 paket update tidak tersedia, update tidak dapat diverifikasi.";

                Directory.CreateDirectory(workDir);
                var zipPath = Path.Combine(workDir, "update.zip");
                var extractDir = Path.Combine(workDir, "extracted");

                progressForm.Show(owner);
                var ct = progressForm.Cts.Token;
                // A single 15-minute limit covers download, hashing and extraction, because every
                // stage shares this token.
                progressForm.Cts.CancelAfter(TimeSpan.FromMinutes(15));

                // The client timeout is disabled so only the token's limit and the Cancel button
                // end the download.
                using (var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("G-Macro-Updater");
                    // ResponseHeadersRead streams the body to disk without buffering the whole
                    // package in memory.
                    using var resp = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
                    resp.EnsureSuccessStatusCode();
                    var total = resp.Content.Headers.ContentLength ?? -1L;
                    using var src = await resp.Content.ReadAsStreamAsync(ct);
                    using var dst = File.Create(zipPath);
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await src.ReadAsync(buffer, ct)) > 0)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                        done += read;
                        if (total > 0)
                        {
                            // The long arithmetic avoids overflow. For example, 5 MB done of 20 MB
                            // gives 25. SetProgress clamps values above 100.
                            var pct = (int)(done * 100 / total);
                            progressForm.SetProgress(pct, $"Mengunduh v{version}...  {pct}%  " +
                                $"({done / 1048576.0:0.0} / {total / 1048576.0:0.0} MB)");
                        }
                        else
                        {
                            // With no Content-Length the bar stays at 0 and only the byte count
                            // changes.
                            progressForm.SetProgress(0, $"Mengunduh v{version}...  {done / 1048576.0:0.0} MB");
                        }
                    }
                }

                progressForm.SetProgress(100, "Memverifikasi file...");
                // The token only prevents the task from starting. Hashing that has already
                // begun runs to completion.
                var actual = await Task.Run(() =>
                {
                    using var fs = File.OpenRead(zipPath);
                    using var sha = SHA256.Create();
                    return Convert.ToHexString(sha.ComputeHash(fs));
                }, ct);
                // The expected hash is compared case-insensitively against uppercase hex,
                // ignoring surrounding whitespace.
                if (!string.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    return "File update rusak atau tidak cocok (SHA256 berbeda).";

                progressForm.SetProgress(100, "Mengekstrak file update...");
                await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractDir), ct);

                // Cari folder sumber: bila hasil ekstrak tidak berisi file dan hanya satu
                // subfolder, masuk ke sana (handle penamaan folder rilis seperti "G-Macro-2.4.4").
                var srcRoot = extractDir;
                var extractedFiles = Directory.GetFiles(extractDir);
                var extractedDirs = Directory.GetDirectories(extractDir);
                // Covers archives that wrap everything in one top-level folder.
                if (extractedFiles.Length == 0 && extractedDirs.Length == 1)
                    srcRoot = extractedDirs[0];

                var currentExe = Path.GetFileName(Application.ExecutablePath);
                string launchExe;
                // Keeping the current EXE name lets the script relaunch under the same name.
                // Otherwise the first .exe returned is used.
                if (File.Exists(Path.Combine(srcRoot, currentExe)))
                {
                    launchExe = currentExe;
                }
                else
                {
                    var exes = Directory.GetFiles(srcRoot, "*.exe");
                    if (exes.Length == 0)
                        return "Paket update tidak berisi file aplikasi (.exe).";
                    launchExe = Path.GetFileName(exes[0]);
                }

                progressForm.SetProgress(100, "Menyiapkan instalasi...");

                // BaseDirectory ends with the platform's separator. In the robocopy line a trailing
                // backslash just before the closing quote would be read as an escaped quote, so it
                // is trimmed here.
                var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

                // File lama yang tidak lagi dikirim paket baru (rename / hapus di versi baru)
                var deleteListPath = BuildStaleFileList(workDir, appDir, srcRoot, currentExe, launchExe);

                var scriptPath = WriteUpdateScript(workDir, appDir, srcRoot, launchExe, currentExe, deleteListPath);

                // cmd /c strips the outer quotes, so the inner pair still quotes a script path
                // with spaces.
                var psi = new ProcessStartInfo("cmd.exe", $"/c \"\"{scriptPath}\"\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetTempPath()
                };
                // The script waits for this PID, so the caller must exit after a null return for
                // copying to start promptly.
                Process.Start(psi);
                return null;
            }
            catch (OperationCanceledException)
            {
                TryDelete(workDir);
                return "Update dibatalkan atau melewati batas waktu.";
            }
            catch (Exception ex)
            {
                TryDelete(workDir);
                return ex.Message;
            }
        }

        // Encoding OEM Windows: cmd membaca file batch dengan code page OEM konsol.
        // Gagal -> ASCII.
        private static Encoding GetOemEncoding()
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            }
            catch { return Encoding.ASCII; }
        }

        /// <summary>
        /// Buat daftar file LAMA yang perlu dihapus (file yang tidak ada di paket baru,
        /// misalnya hasil rename seperti g-mouse.json -> g-macro.json). Juga menulis
        /// manifest baru di dalam paket yang akan ikut tersalin ke folder aplikasi.
        /// </summary>
        private static string BuildStaleFileList(string workDir, string appDir, string srcRoot, string currentExe, string launchExe)
        {
            // The manifest is treated as preserved so it never lists itself and is never put on
            // the delete list. Matching uses the relative path, so only top-level names match.
            var preserved = new HashSet<string>(PreservedFiles, StringComparer.OrdinalIgnoreCase) { ManifestName };

            // File release dari paket yang diunduh (manifest baru mereferensikan ini)
            var release = Directory.GetFiles(srcRoot, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(srcRoot, f))
                .Where(r => !preserved.Contains(r))
                .ToList();
            var releaseSet = new HashSet<string>(release, StringComparer.OrdinalIgnoreCase);

            // Manifest baru untuk pembaruan berikutnya (tidak mencakup file data)
            File.WriteAllLines(Path.Combine(srcRoot, ManifestName), release, Encoding.UTF8);

            var stale = new List<string>();

            // 1) Dari manifest lama: file yang tidak ada lagi di paket baru.
            //    Hanya path relatif yang valid & tetap di dalam folder aplikasi yang dihapus.
            var appBase = Path.GetFullPath(appDir) + Path.DirectorySeparatorChar;
            var oldManifest = Path.Combine(appDir, ManifestName);
            if (File.Exists(oldManifest))
            {
                foreach (var line in File.ReadAllLines(oldManifest))
                {
                    var rel = line.Trim();
                    if (rel.Length == 0 || releaseSet.Contains(rel) || preserved.Contains(rel))
                        continue;
                    // Path.Combine discards appDir when rel is rooted, and GetFullPath resolves
                    // "..". The StartsWith check then drops anything outside the app folder. The
                    // trailing separator in appBase stops a sibling such as "App2" from matching
                    // "App".
                    var full = Path.GetFullPath(Path.Combine(appDir, rel));
                    if (!full.StartsWith(appBase, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                        continue;
                    stale.Add(full);
                }
            }

            // 2) Bila nama EXE berubah dan exe lama tidak ada di paket baru,
            //    file exe lama juga dihapus.
            if (!string.Equals(currentExe, launchExe, StringComparison.OrdinalIgnoreCase)
                && !releaseSet.Contains(currentExe))
            {
                var staleExe = Path.Combine(appDir, currentExe);
                // This avoids listing the old EXE twice when the old manifest already named it.
                if (File.Exists(staleExe) && !stale.Contains(staleExe, StringComparer.OrdinalIgnoreCase))
                    stale.Add(staleExe);
            }

            var deleteListPath = Path.Combine(workDir, "delete.txt");
            // This list is read by the script's for /f, so it uses the same OEM encoding as the
            // script. An empty list produces an empty file and nothing is deleted.
            File.WriteAllLines(deleteListPath, stale, GetOemEncoding());
            return deleteListPath;
        }

        private static string WriteUpdateScript(string workDir, string appDir, string srcRoot, string launchExe, string oldExe, string deleteListPath)
        {
            // Batch expands %...% even inside quoted set values, so a literal percent sign in a
            // path must be doubled.
            static string Esc(string s) => s.Replace("%", "%%");
            var preserveArgs = string.Join(" ", PreservedFiles.Select(f => "\"" + f + "\""));

            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine($"set \"APPDIR={Esc(appDir)}\"");
            sb.AppendLine($"set \"SRC={Esc(srcRoot)}\"");
            sb.AppendLine($"set \"WORK={Esc(workDir)}\"");
            sb.AppendLine($"set \"EXE={Esc(launchExe)}\"");
            sb.AppendLine($"set \"OLDEXE={Esc(oldExe)}\"");
            sb.AppendLine($"set \"DELLIST={Esc(deleteListPath)}\"");
            sb.AppendLine($"set \"PID={Environment.ProcessId}\"");
            sb.AppendLine("set \"LOG=%TEMP%\\G-Macro-update.log\"");
            sb.AppendLine("echo [%date% %time%] Update dimulai > \"%LOG%\"");
            // Tunggu sampai proses GUI keluar (maksimal ±60 detik)
            sb.AppendLine("set /a TRIES=0");
            sb.AppendLine(":waitexit");
            // find sets errorlevel 1 when the PID is no longer listed, meaning the GUI has exited.
            sb.AppendLine("tasklist /FI \"PID eq %PID%\" /NH 2>nul | find \"%PID%\" >nul");
            sb.AppendLine("if errorlevel 1 goto copyfiles");
            sb.AppendLine("set /a TRIES+=1");
            sb.AppendLine("if %TRIES% GEQ 60 goto copyfiles");
            // Two pings take about one second. With the 60-try limit this gives roughly 60 seconds
            // before copying anyway.
            sb.AppendLine("ping 127.0.0.1 -n 2 >nul");
            sb.AppendLine("goto waitexit");
            sb.AppendLine(":copyfiles");
            sb.AppendLine("echo [%date% %time%] Menyalin file dari %SRC% ke %APPDIR% >> \"%LOG%\"");
            // File data pengguna (PreservedFiles) dikecualikan agar tidak tertimpa.
            sb.AppendLine($"robocopy \"%SRC%\" \"%APPDIR%\" /E /XF {preserveArgs} /R:10 /W:2 /NFL /NDL /NJH /NJS /NP >> \"%LOG%\" 2>&1");
            // Robocopy exit codes 0 to 7 mean success variants. A code of 8 or more means at least
            // one copy failed.
            sb.AppendLine("if errorlevel 8 goto copyfailed");
            // Robocopy success alone does not prove the launch target arrived.
            sb.AppendLine("if not exist \"%APPDIR%\\%EXE%\" goto copyfailed");
            sb.AppendLine("goto launch");
            sb.AppendLine(":copyfailed");
            sb.AppendLine("echo [%date% %time%] GAGAL: file update tidak berhasil disalin ke %APPDIR% >> \"%LOG%\"");
            // Buka kembali aplikasi versi LAMA agar pengguna tidak terkunci di folder rusak
            sb.AppendLine("if exist \"%APPDIR%\\%OLDEXE%\" start \"\" \"%APPDIR%\\%OLDEXE%\"");
            sb.AppendLine("start \"\" notepad \"%LOG%\"");
            sb.AppendLine("goto finish");
            sb.AppendLine(":launch");
            sb.AppendLine("echo [%date% %time%] Membuka %EXE% >> \"%LOG%\"");
            sb.AppendLine("start \"\" \"%APPDIR%\\%EXE%\"");
            // Tunggu sampai proses versi baru benar-benar muncul (maksimal ±30 detik),
            // lalu pastikan tetap hidup sebentar sebelum menghapus sisa file versi lama.
            sb.AppendLine("set /a TRIES=0");
            sb.AppendLine(":checkrun");
            sb.AppendLine("ping 127.0.0.1 -n 2 >nul");
            // When nothing matches, tasklist prints an info line without ".exe", so finding ".exe"
            // means the process exists.
            sb.AppendLine("tasklist /FI \"IMAGENAME eq %EXE%\" /NH 2>nul | find /I \".exe\" >nul");
            sb.AppendLine("if not errorlevel 1 goto verified");
            sb.AppendLine("set /a TRIES+=1");
            // If the new EXE never appears within about 30 seconds, the script skips deleting
            // stale files.
            sb.AppendLine("if %TRIES% GEQ 30 goto finish");
            sb.AppendLine("goto checkrun");
            sb.AppendLine(":verified");
            // Five pings take about four seconds. If the new version exits within that time, old
            // files are kept.
            sb.AppendLine("ping 127.0.0.1 -n 5 >nul");
            sb.AppendLine("tasklist /FI \"IMAGENAME eq %EXE%\" /NH 2>nul | find /I \".exe\" >nul");
            sb.AppendLine("if errorlevel 1 goto finish");
            sb.AppendLine("echo [%date% %time%] Versi baru berjalan, menghapus file versi lama >> \"%LOG%\"");
            // Hanya file pada daftar hapus yang dihapus (aman terhadap folder/subfolder
            // lain di dalam folder aplikasi)
            sb.AppendLine("for /f \"usebackq delims=\" %%F in (\"%DELLIST%\") do del /f /q \"%%F\" >nul 2>&1");
            sb.AppendLine(":finish");
            // "(goto) 2>nul" ends the running batch context before rd removes WORK, which holds
            // this script, so cmd never reads further lines from a deleted file. The log sits in
            // %TEMP%, outside WORK, so it survives.
            sb.AppendLine("(goto) 2>nul & rd /s /q \"%WORK%\"");

            var path = Path.Combine(workDir, "update.bat");
            // cmd reads batch files in the console OEM code page. Writing in that code page keeps
            // non-ASCII characters in paths intact.
            File.WriteAllText(path, sb.ToString(), GetOemEncoding());
            return path;
        }

        private static void CleanupOldTempFolders()
        {
            try
            {
                var temp = Path.GetTempPath();
                foreach (var d in Directory.GetDirectories(temp, "G-Macro-Update-*"))
                {
                    try
                    {
                        if (DateTime.UtcNow - Directory.GetCreationTimeUtc(d) > TimeSpan.FromHours(6))
                            Directory.Delete(d, true);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void TryDelete(string dir)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>Jendela progres modeless yang bisa dibatalkan saat unduhan update.</summary>
    [SupportedOSPlatform("windows")]
    internal sealed class UpdateProgressForm : Form
    {
        public CancellationTokenSource Cts { get; } = new();

        private readonly Label _lbl = new();
        private readonly ProgressBar _bar = new();
        private readonly Button _btnCancel = new();

        public UpdateProgressForm(string version)
        {
            Text = "Update G-Macro ke versi terbaru";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            // With no control box, the Cancel button is the only way to cancel from the window.
            ControlBox = false;
            TopMost = true;
            ClientSize = new Size(440, 140);
            BackColor = Color.FromArgb(16, 24, 40);
            ForeColor = Color.White;

            _lbl.Text = "Menyiapkan update v" + version + "...";
            _lbl.AutoSize = false;
            _lbl.Location = new Point(15, 15);
            _lbl.Size = new Size(410, 22);

            _bar.Location = new Point(15, 45);
            _bar.Size = new Size(410, 22);
            _bar.Minimum = 0;
            _bar.Maximum = 100;

            _btnCancel.Text = "Batal";
            _btnCancel.FlatStyle = FlatStyle.Flat;
            _btnCancel.FlatAppearance.BorderSize = 0;
            _btnCancel.BackColor = Color.FromArgb(220, 38, 38);
            _btnCancel.ForeColor = Color.White;
            _btnCancel.Cursor = Cursors.Hand;
            _btnCancel.Size = new Size(100, 28);
            _btnCancel.Location = new Point(325, 90);
            _btnCancel.Click += (_, _) =>
            {
                // Disabling the button prevents repeated cancel requests.
                _btnCancel.Enabled = false;
                Cts.Cancel();
            };

            Controls.Add(_lbl);
            Controls.Add(_bar);
            Controls.Add(_btnCancel);
        }

        /// <summary>Perbarui label dan bar dari thread mana pun.</summary>
        public void SetProgress(int percent, string text)
        {
            if (IsDisposed) return;
            // BeginInvoke does not block the caller. On re-entry the IsDisposed check runs again
            // on the UI thread.
            if (InvokeRequired) { BeginInvoke(new Action(() => SetProgress(percent, text))); return; }
            _lbl.Text = text;
            _bar.Value = Math.Max(0, Math.Min(100, percent));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Cts.Dispose();
            base.Dispose(disposing);
        }
    }
}
