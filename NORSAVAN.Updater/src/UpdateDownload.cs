/*
 * Downloads the installer to a uniquely named temporary file beside the target, lets the caller's
 * verify callback inspect it, and only then moves it to the per-version cache path that CachePath
 * builds. The temporary file is deleted in every outcome, so a failed or rejected download leaves
 * no partial file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NORSAVAN.Updater
{
    internal static class UpdateDownload
    {
        internal static string CachePath(Version version)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarvoLio", "BD Deviation", "Updater", "Downloads",
                "BD_Deviation_" + version + ".msi");
        }

        internal static async Task FetchAsync(HttpClient client, string target,
            Action<string> verify, CancellationToken cancel)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // The random suffix keeps parallel downloads apart, and FileMode.CreateNew below
            // refuses to overwrite an existing file.
            var pending = target + "." + Guid.NewGuid().ToString("N") + ".msi";
            try
            {
                // Completing on headers lets the body stream straight to disk instead of being
                // held in memory.
                using (var response = await client.GetAsync((Environment.GetEnvironmentVariable("NORSAVAN_UPDATE_SITE") ?? "https://garvolio.example") + "/programm/GarvoLio_Deviation.msi",
                    HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        throw new FileNotFoundException("Файл обновления пока не опубликован на сайте. Попробуйте позже.");
                    response.EnsureSuccessStatusCode();
                    using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 81920, true))
                        await body.CopyToAsync(output, 81920, cancel).ConfigureAwait(false);
                }
                // verify rejects a file by throwing, which skips the move and leaves the pending
                // file for the finally block to remove.
                await Task.Run(() => verify(pending), cancel).ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();
                try
                {
                    // Move fails when the target already exists, so that case falls through to
                    // Replace, which overwrites the target without a backup.
                    File.Move(pending, target);
                }
                catch (IOException) when (File.Exists(target))
                {
                    File.Replace(pending, target, null);
                }
            }
            finally
            {
                File.Delete(pending);
            }
        }
    }
}
