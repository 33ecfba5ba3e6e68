/*
 * Exercises the updater's decisions and download against fakes, with no real network or
 * installation. Policy.IsCad is checked on names, and VersionCheck on whether to open in the
 * background given an InstalledState. The server fetch is injected as a delegate, so the tests can
 * count calls or make them throw. UpdateDownload.FetchAsync runs through an HttpClient built on
 * the Site handler, whose status and body change between calls.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NORSAVAN.Updater;
using Xunit;

namespace NORSAVAN.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Default body served by Site; the final download case expects Policy.VerifyMsi to accept
        /// it and the target to hold exactly these bytes.
        /// </summary>
        private static readonly byte[] Msi = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 1, 2, 3 };

        /// <summary>
        /// Answers every request with the current Status and Body; both are mutable so one client
        /// can serve each case in turn.
        /// </summary>
        private sealed class Site : HttpMessageHandler
        {
            public HttpStatusCode Status = HttpStatusCode.OK;
            public byte[] Body = Msi;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // A request for any other path fails this assertion inside SendAsync, which makes
                // the FetchAsync call under test fail.
                Assert.EndsWith("/programm/GarvoLio_Deviation.msi", request.RequestUri.AbsolutePath);
                return Task.FromResult(new HttpResponseMessage(Status) { Content = new ByteArrayContent(Body) });
            }
        }

        [Fact]
        public void Cad_process_names_match_without_case()
        {
            Assert.True(Policy.IsCad("NCAD"));
            Assert.False(Policy.IsCad(""));
            Assert.False(Policy.IsCad("notepad"));
        }

        [Fact]
        public void Background_start_opens_only_for_repair_or_a_newer_version()
        {
            // Every path counts as present, so only the version and folder arguments decide
            // NeedsRepair here.
            Func<string, bool> present = _ => true;
            var installed = new InstalledState(true, "2.0.0", "/opt/app", present);
            Assert.True(installed.Installed);
            Assert.False(installed.NeedsRepair);

            Assert.True(new VersionCheck(() => Task.FromResult(new Version(2, 1, 0))).ShouldOpenInBackground(installed));
            Assert.False(new VersionCheck(() => Task.FromResult(new Version(2, 0, 0))).ShouldOpenInBackground(installed));
            // A failed fetch gives false rather than an exception.
            Assert.False(new VersionCheck(() => throw new HttpRequestException()).ShouldOpenInBackground(installed));

            var fetches = 0;
            // The fetch counts and throws, so the zero count at the end proves neither decision
            // below asked the server.
            var check = new VersionCheck(() => { fetches++; throw new InvalidOperationException(); });
            Assert.False(check.ShouldOpenInBackground(new InstalledState(false, null, null, present)));
            // A version string that does not parse yields NeedsRepair true and Installed false.
            var broken = new InstalledState(true, "bad", "/opt/app", present);
            Assert.True(broken.NeedsRepair);
            Assert.False(broken.Installed);
            Assert.True(check.ShouldOpenInBackground(broken));
            // Repair is also needed when the path check fails or the folder is empty.
            Assert.True(new InstalledState(true, "2.0.0", "/opt/app", _ => false).NeedsRepair);
            Assert.True(new InstalledState(true, "2.0.0", "", present).NeedsRepair);
            Assert.Equal(0, fetches);
        }

        [Fact]
        public async Task Opening_version_reuses_the_background_answer()
        {
            var fetches = 0;
            // Each fetch returns the next patch number: 2.0.1 first, then 2.0.2.
            var check = new VersionCheck(() => Task.FromResult(new Version(2, 0, ++fetches)));
            check.ShouldOpenInBackground(new InstalledState(true, "1.0.0", "/opt/app", _ => true));
            // Gets the answer cached by the background check with no new fetch, while RefreshAsync
            // fetches again.
            Assert.Equal(new Version(2, 0, 1), await check.GetOpeningVersionAsync());
            Assert.Equal(new Version(2, 0, 2), await check.RefreshAsync());
        }

        [Fact]
        public async Task Fetch_publishes_only_a_verified_msi_and_cleans_up()
        {
            // The folder is never created here, so the GetFiles check after the first failure
            // relies on FetchAsync creating it.
            var folder = Path.Combine(Path.GetTempPath(), "norsavan-updater-" + Guid.NewGuid().ToString("N"));
            var target = Path.Combine(folder, "BD_Deviation_2.1.0.msi");
            var site = new Site();
            try
            {
                using (var client = new HttpClient(site))
                {
                    // An OK response that fails verification must throw and leave no file behind.
                    site.Body = System.Text.Encoding.ASCII.GetBytes("<html>not found</html>");
                    await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownload.FetchAsync(client, target, Policy.VerifyMsi, CancellationToken.None));
                    Assert.Empty(Directory.GetFiles(folder));

                    site.Status = HttpStatusCode.NotFound;
                    // A 404 becomes FileNotFoundException whose message carries the expected text.
                    var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => UpdateDownload.FetchAsync(client, target, Policy.VerifyMsi, CancellationToken.None));
                    Assert.Contains("не опубликован", missing.Message);

                    site.Status = HttpStatusCode.InternalServerError;
                    await Assert.ThrowsAsync<HttpRequestException>(() => UpdateDownload.FetchAsync(client, target, Policy.VerifyMsi, CancellationToken.None));
                    Assert.Empty(Directory.GetFiles(folder));

                    site.Status = HttpStatusCode.OK;
                    site.Body = Msi;
                    // An existing file must be replaced, and Single shows no temporary file
                    // remains beside it.
                    File.WriteAllText(target, "old");
                    await UpdateDownload.FetchAsync(client, target, Policy.VerifyMsi, CancellationToken.None);
                    Assert.Equal(Msi, File.ReadAllBytes(target));
                    Assert.Single(Directory.GetFiles(folder));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
