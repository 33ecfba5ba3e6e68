/*
 * Asks the update site for the latest published version, refuses to continue while any process
 * accepted by Policy.IsCad is running, and launches msiexec elevated with a verbose log. StartMsi
 * calls RequireClosedCad first, so a matching open program stops the install with an exception
 * before anything starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace NORSAVAN.Updater
{
    internal static class Services
    {
        internal static async Task<Version> LatestVersion()
        {
            // A 10-second timeout bounds the request, and a reply larger than 64 KiB fails instead
            // of being buffered.
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 65536 })
            {
                // The environment variable, when set, replaces the default site.
                // ConfigureAwait(false) keeps the continuation off the caller's context, which
                // matters when a caller blocks on this task.
                var data = await client.GetByteArrayAsync((Environment.GetEnvironmentVariable("NORSAVAN_UPDATE_SITE") ?? "https://garvolio.example") + "/site/program-version?app_code=3578").ConfigureAwait(false);
                using (var stream = new MemoryStream(data))
                {
                    var answer = (VersionResponse)new DataContractJsonSerializer(typeof(VersionResponse)).ReadObject(stream);
                    return Policy.ParseVersion(answer.Version);
                }
            }
        }

        internal static void RequireClosedCad()
        {
            // Each Process is disposed after its name is read, and a process that exits in the
            // meantime yields an empty name instead of throwing.
            var open = Process.GetProcesses()
                .Select(p => { using (p) { try { return p.ProcessName; } catch (InvalidOperationException) { return ""; } } })
                .Where(Policy.IsCad)
                .Distinct()
                .ToArray();
            if (open.Length > 0)
                throw new InvalidOperationException(
                    "Сохраните чертежи и закройте: " + string.Join(", ", open));
        }

        internal static void StartMsi(string operation)
        {
            RequireClosedCad();
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarvoLio", "BD Deviation", "Updater", "Logs");
            Directory.CreateDirectory(log);
            var logfile = Path.Combine(log, DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            // The runas verb with shell execution asks for elevation, and the call returns without
            // waiting for msiexec to finish.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(system, "msiexec.exe"),
                Arguments = operation + " /qb /norestart /L*v \"" + logfile + "\"",
                UseShellExecute = true,
                Verb = "runas"
            });
        }

        [DataContract]
        private sealed class VersionResponse
        {
            [DataMember(Name = "Version")]
            public string Version = "";
        }
    }
}
