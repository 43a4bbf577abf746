using Core;

namespace Example
{
    /// <summary>
    /// Plays the caller's part of the updater: a main window that, once shown, checks the version and
    /// starts the update. Arguments: latest current url sha256.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Pemakaian: Example.exe <versi terbaru> <versi sekarang> <url> <sha256>");
                Environment.Exit(2);
            }
            var form = new Form { Text = "Example" };
            form.Shown += async (_, _) =>
            {
                if (Updater.IsNewerVersion(args[0], args[1]))
                {
                    var error = await Updater.DownloadAndStartAsync(form, args[2], args[3], args[0]);
                    Console.WriteLine(error ?? "Pemasang update dimulai, aplikasi ditutup.");
                }
                else
                {
                    Console.WriteLine($"Versi {args[1]} sudah yang terbaru.");
                }
                form.Close();
            };
            Application.Run(form);
        }
    }
}
