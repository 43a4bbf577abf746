/*
 * Tests the Updater against a local server: the UpdateServer fixture makes a temporary package
 * folder, puts the stubs folder first on PATH and starts the update-server process on a free
 * loopback port. Each test builds zip packages in that folder with Package, which returns their
 * HTTPS URL and SHA-256. Run calls DownloadAndStartAsync with no owner window and pumps Windows
 * Forms messages until the call finishes. WorkFolders finds the "Update-" work folders created
 * since the test instance was built, and Dispose deletes them after each test.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts stubs/update-server on a free port over a folder of packages, and puts stubs/ first on
    /// PATH so that the update starts the cmd.exe stand-in.
    /// </summary>
    public sealed class UpdateServer : IDisposable
    {
        private readonly Process _process;

        /// <summary>
        /// The property initializer runs before the constructor body, so the folder already exists
        /// when the server is started on it. "N" formats the GUID as 32 hex digits with no dashes.
        /// </summary>
        public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "packages-" + Guid.NewGuid().ToString("N"))).FullName;
        public int Port { get; }

        public UpdateServer()
        {
            // Four levels up from the build output folder.
            var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            // This changes PATH for the whole test process and every process it starts.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Port 0 makes the system pick a free port, which is read and then released so the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The folder is quoted because the temp path may contain spaces. Standard output is
            // redirected so that the next line can wait on it.
            _process = Process.Start(new ProcessStartInfo(Path.Combine(stubs, "update-server"), $"\"{Folder}\" {Port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            })!;
            // The server prints its first line once it listens.
            _process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _process.Kill();
            Directory.Delete(Folder, true);
        }
    }

    public sealed class UpdaterTests(UpdateServer server) : IClassFixture<UpdateServer>, IDisposable
    {
        /// <summary>
        /// Trimming the trailing separator makes GetDirectoryName return AppDir's parent, not
        /// AppDir itself.
        /// </summary>
        private static readonly string AppDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        /// <summary>
        /// xUnit builds a new instance for each test, so this snapshot of the temp folder is taken
        /// per test.
        /// </summary>
        private readonly string[] _tempBefore = Directory.GetDirectories(Path.GetTempPath());

        public void Dispose()
        {
            foreach (var dir in WorkFolders())
                Directory.Delete(dir, true);
        }

        [Fact]
        public void IsNewerVersion_ComparesVersionsNumerically_ElseAnyDifferenceIgnoringCase()
        {
            // 10 is greater than 9 as a number, though "10" sorts before "9" as text.
            Assert.True(Updater.IsNewerVersion("2.4.10", "2.4.9"));
            Assert.False(Updater.IsNewerVersion("2.4.9", "2.4.10"));
            // Leading and trailing spaces are ignored, so these are equal.
            Assert.False(Updater.IsNewerVersion(" 2.4.3", "2.4.3 "));
            // "2.5-beta" is not purely numeric, so any difference from the current version counts
            // as newer.
            Assert.True(Updater.IsNewerVersion("2.5-beta", "2.4.3"));
            // A difference only in letter case does not count.
            Assert.False(Updater.IsNewerVersion("Beta", "beta"));
        }

        [Fact]
        public void DownloadAndStart_StagesPackageAndStartsScript()
        {
            var (url, sha) = Package("stage.zip", "Rel-2.0/App.exe", "Rel-2.0/lib.dll");
            // "x" sits in AppDir's parent, which the manifest entry "../x" points to.
            var outside = Path.Combine(Path.GetDirectoryName(AppDir)!, "x");
            File.WriteAllLines(Path.Combine(AppDir, "update-manifest.txt"), ["old.dll", "lib.dll", "../x"]);
            // The manifest is already written above, so Skip(1) fills in only the other three
            // files.
            string[] planted = [Path.Combine(AppDir, "update-manifest.txt"), Path.Combine(AppDir, "old.dll"), Path.Combine(AppDir, "lib.dll"), outside];
            try
            {
                foreach (var file in planted.Skip(1))
                    File.WriteAllText(file, "old");

                // A program's BaseDirectory ends with a separator, the test host's doesn't: the call
                // runs in a domain whose base is set up like the program's.
                var domain = AppDomain.CreateDomain("app", null, new AppDomainSetup { ApplicationBase = AppDir + Path.DirectorySeparatorChar });
                domain.SetData("url", url);
                // The hash is given lowercase and padded with spaces, so the call must trim it and
                // ignore case.
                domain.SetData("sha", $" {sha.ToLowerInvariant()} ");
                // The callback runs in the other domain, so data goes in and out only through
                // SetData and GetData.
                domain.DoCallBack(RunInDomain);
                Assert.Equal("started", domain.GetData("result"));
                AppDomain.Unload(domain);

                var work = Assert.Single(WorkFolders());
                // The exe is named without its "Rel-2.0/" folder.
                Assert.Contains("set \"EXE=App.exe\"", File.ReadAllLines(Path.Combine(work, "update.bat")));
                var manifest = File.ReadAllLines(Path.Combine(work, "extracted", "Rel-2.0", "update-manifest.txt"));
                // The new manifest lists the package files relative to Rel-2.0. It is sorted
                // because entry order is not checked.
                Assert.Equal(["App.exe", "lib.dll"], manifest.OrderBy(l => l));
                var delete = File.ReadAllLines(Path.Combine(work, "delete.txt"));
                Assert.Contains(Path.Combine(AppDir, "old.dll"), delete);
                // lib.dll is still in the package, and "x" lies outside AppDir, so neither may be
                // queued for deletion.
                Assert.DoesNotContain(delete, l => Path.GetFileName(l) is "lib.dll" or "x");
            }
            finally
            {
                foreach (var file in planted)
                    File.Delete(file);
            }
        }

        [Fact]
        public void DownloadAndStart_RefusesBadLinksHashesAndPackages()
        {
            var (url, sha) = Package("no-exe.zip", "lib.dll");
            Assert.Equal("Link download tidak valid (harus HTTPS).", Run(url.Replace("https:", "http:"), sha));
            Assert.Equal("SHA256 paket update tidak tersedia, update tidak dapat diverifikasi.", Run(url, " "));
            Assert.Contains("404", Run(url.Replace("no-exe", "missing"), sha));
            var (appUrl, appSha) = Package("app.zip", "App.exe");
            var path = Environment.GetEnvironmentVariable("PATH");
            // With only AppDir on PATH, cmd.exe cannot be found.
            Environment.SetEnvironmentVariable("PATH", AppDir);
            try
            {
                // No cmd.exe to start the script with.
                Assert.NotNull(Run(appUrl, appSha));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // A failed download or start leaves no work folder behind.
            Assert.Empty(WorkFolders());
            // A wrong hash of the right length reaches the hash check.
            Assert.Equal("File update rusak atau tidak cocok (SHA256 berbeda).", Run(url, new string('0', 64)));
            // With the correct hash, the package passes verification and fails on its missing
            // .exe.
            Assert.Equal("Paket update tidak berisi file aplikasi (.exe).", Run(url, sha));
        }

        [Fact]
        public void DownloadAndStart_CancelButtonStopsTheUpdate()
        {
            var (url, sha) = Package("cancel.zip", "App.exe");
            // whileOpen runs after the call has started, so its progress window with the "Batal"
            // button is open.
            Assert.Equal("Update dibatalkan atau melewati batas waktu.", Run(url, sha, () =>
                Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Button>())
                    .Single(b => b.Text == "Batal").PerformClick()));
            Assert.Empty(WorkFolders());
        }

        // Under Mono the call needs a Windows Forms message loop on its thread, so this one pumps it.
        private static string? Run(string url, string sha, Action? whileOpen = null)
        {
            // Continuations are posted to this thread. Without the DoEvents loop below, they would
            // never run and the task would never complete.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var task = Updater.DownloadAndStartAsync(null, url, sha, "2.0");
            whileOpen?.Invoke();
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(1);
            }
            return task.Result;
        }

        private static void RunInDomain()
        {
            var domain = AppDomain.CurrentDomain;
            // A null result means success and is stored as "started".
            domain.SetData("result", Run((string)domain.GetData("url"), (string)domain.GetData("sha")) ?? "started");
        }

        private (string Url, string Sha) Package(string name, params string[] entries)
        {
            var path = Path.Combine(server.Folder, name);
            // The archive is finalized when the using block ends, so the hash below covers the
            // complete file. Each entry's content is its own name.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        writer.Write(entry);
            using var sha = SHA256.Create();
            // BitConverter gives uppercase pairs such as "AB-01"; removing the dashes leaves 64
            // hex characters.
            return ($"https://localhost:{server.Port}/{name}", BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""));
        }

        // The update's work folders made since this test began: the temp folder's new "…Update-<GUID>" folders.
        private IEnumerable<string> WorkFolders() =>
            Directory.GetDirectories(Path.GetTempPath()).Except(_tempBefore)
                .Where(d => Regex.IsMatch(Path.GetFileName(d), "Update-[0-9a-f]{32}$"));
    }
}
