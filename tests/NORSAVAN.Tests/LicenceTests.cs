/*
 * Tests subscription access against a fake HTTP server: sign-in, check, poll, sign-out, and the
 * Lisp licence functions. Each test instance gets its own temporary folder and points
 * XDG_CONFIG_HOME at it, so saved credentials land there. Dispose restores the variable and
 * deletes the folder. The _server delegate is the only network: Access() builds a fresh ApiManager
 * whose handler calls whatever _server holds at request time, so a test can swap the reply between
 * calls. _computer supplies the computer id to SubscriptionManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HttpStatusCode = System.Net.HttpStatusCode;
using System.Text;
using System.Threading.Tasks;
using NORSAVAN.Common.IO.File;
using NORSAVAN.Common.Serialization;
using NORSAVAN.Library.Licensing;
using NORSAVAN.Model.Licensing;
using NORSAVAN.Model.Managers;
using NORSAVAN.Model.Security;
using RestSharp;
using Xunit;

namespace NORSAVAN.Tests
{
    public sealed class LicenceTests : IDisposable
    {
        /// <summary>
        /// JSON body of a refusal. It is sent with status 200, and the first test still gets
        /// authentication-error, so the refusal is recognised from the content and not only from
        /// the HTTP code.
        /// </summary>
        private const string Refusal = "{\"errors\":{\"email\":[\"Email does not exist or the password is wrong\"]}}";
        /// <summary>
        /// A fresh GUID per instance keeps repeated or parallel runs from sharing credential files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "norsavan-licence-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Previous value, put back in Dispose, because environment variables are shared by the
        /// whole process.
        /// </summary>
        private readonly string _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly AuthenticationManager _credentials;
        private readonly DpapiSubscriptionStore _store;
        /// <summary>
        /// Replaceable server reply. By default it answers every request with the refusal.
        /// </summary>
        private Func<RestRequest, Task<RestResponse>> _server;
        private string _computer = "PC-1";

        /// <summary>
        /// Keeps the saved credentials readable off Windows, where DPAPI is missing.
        /// </summary>
        private sealed class PlainProtector : ICredentialProtector
        {
            public string Protect(string value) => value;
            public string Unprotect(string value) => value;
        }

        public LicenceTests()
        {
            // The credentials live under the user's application data: here, a temporary folder.
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
            // Makes the code-page encodings from System.Text.Encoding.CodePages available in this
            // process.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _credentials = new AuthenticationManager(new StringFileManager(new FileAccessLocker()), new PlainProtector());
            _store = new DpapiSubscriptionStore(_folder);
            _server = request => Task.FromResult(new RestResponse(request) { StatusCode = HttpStatusCode.OK, Content = Refusal, ResponseStatus = ResponseStatus.Completed });
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        private SubscriptionAccess Access()
        {
            // The lambda reads _server on each request instead of capturing its current value, so
            // a reply set later in a test still reaches this access object.
            var api = new ApiManager(new PluginManager(new JsonSerializer()), request => _server(request));
            return new SubscriptionAccess(new SubscriptionManager(api, _store, () => _computer), _credentials);
        }

        [Fact]
        public async Task A_refused_sign_in_saves_nothing_and_saved_credentials_are_what_a_check_sends()
        {
            var access = Access();
            // A refused sign-in must leave no account behind, so the check after it still asks for
            // authentication.
            var refused = await access.SignInAsync("user@x.ru", "secret", "3578");
            Assert.Equal("authentication-error", refused.Status);
            Assert.False(refused.Allowed);
            Assert.Null(access.AccountEmail);

            Assert.Equal("authentication-required", (await access.CheckAsync("3578")).Status);

            string sent = null;
            // Captures the body of the next request and answers 401, which the check reports as
            // authentication-error.
            _server = request =>
            {
                sent = request.Parameters.OfType<BodyParameter>().Single().Value?.ToString();
                return Task.FromResult(new RestResponse(request) { StatusCode = HttpStatusCode.Unauthorized, ResponseStatus = ResponseStatus.Completed });
            };
            // Credentials saved directly are what a new SubscriptionAccess picks up and sends.
            _credentials.SaveCreadentials("saved@x.ru", "pw");
            var checkedResult = await Access().CheckAsync("3578");
            Assert.Equal("authentication-error", checkedResult.Status);
            Assert.Contains("saved@x.ru", sent);
        }

        [Fact]
        public async Task A_faulted_check_reads_as_server_error_and_sign_out_forgets_everything()
        {
            _credentials.SaveCreadentials("saved@x.ru", "pw");
            var access = Access();
            Assert.Equal("saved@x.ru", access.AccountEmail);

            // The computer id is read from the registry, which fails off Windows.
            Func<string> failing = () => throw new PlatformNotSupportedException();
            var api = new ApiManager(new PluginManager(new JsonSerializer()), request => _server(request));
            // A computer-id source that throws makes the check report server-error instead of
            // throwing.
            var faulted = new SubscriptionAccess(new SubscriptionManager(api, _store, failing), _credentials);
            Assert.Equal("server-error", (await faulted.CheckAsync("3578")).Status);
            // WaitForResult turns a faulted task into the same server-error status.
            Assert.Equal("server-error", SubscriptionCommandGate.WaitForResult(Task.FromException<LicenseCheckResult>(new InvalidOperationException()), IntPtr.Zero).Status);

            // Signing out clears the saved account, so a later check needs authentication again.
            await access.SignOutAsync();
            Assert.Null(access.AccountEmail);
            Assert.Equal("authentication-required", (await access.CheckAsync("3578")).Status);
        }

        [Fact]
        public async Task Poll_says_checking_until_the_one_running_check_ends()
        {
            _credentials.SaveCreadentials("saved@x.ru", "pw");
            // The answer is held back until SetResult, which keeps the check running across both
            // polls.
            var answer = new TaskCompletionSource<RestResponse>();
            int calls = 0;
            _server = request => { calls++; return answer.Task; };
            var access = Access();

            // Both polls report checking, yet only one request goes out, so a poll reuses the
            // check already running for the same program code.
            Assert.Equal("checking", access.Poll("3578").Status);
            Assert.Equal("checking", access.Poll("3578").Status);
            Assert.Equal(1, calls);

            // The check the first poll started, kept while it runs.
            var polls = (Dictionary<string, Task<LicenseCheckResult>>)typeof(SubscriptionAccess)
                .GetField("_polls", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(access);
            // The task kept under the program code. Awaiting it makes sure the check has finished
            // before the next poll reads its result.
            var running = polls["3578"];
            answer.SetResult(new RestResponse(new RestRequest()) { StatusCode = HttpStatusCode.OK, Content = Refusal, ResponseStatus = ResponseStatus.Completed });
            await running;
            // Once the check has finished, the poll returns its result instead of checking.
            Assert.Equal("authentication-error", access.Poll("3578").Status);

            // A flow started while another runs returns at once.
            var nested = SubscriptionCommandGate.Show(() => SubscriptionCommandGate.Ensure(access, "3578", IntPtr.Zero));
            Assert.Equal("cancelled", nested.Status);
        }

        [Fact]
        public void Licence_functions_return_their_status_lists_and_refuse_without_a_login()
        {
            var cad = new Cad();
            // Without saved credentials, CheckLicense reports authentication-required with Allowed
            // 0. A numeric second argument is refused as invalid-arguments.
            Assert.StartsWith("((\"Status\" \"authentication-required\") (\"Allowed\" 0)", cad.Run("(NORSAVAN_CheckLicense)"));
            Assert.StartsWith("((\"Status\" \"invalid-arguments\")", cad.Run("(NORSAVAN_CheckLicense \"3578\" 5)"));
            Assert.StartsWith("((\"Status\" \"authentication-required\")", cad.Run("(NORSAVAN_WaitLicense)"));
            // The sign-in window cannot open here, so the refusal stands.
            Assert.StartsWith("((\"Status\" \"authentication-required\")", cad.Run("(NORSAVAN_EnsureLicense \"3578\")"));
            // LicenseInfo reports cancelled with Allowed 0 in this session.
            Assert.StartsWith("((\"Status\" \"cancelled\") (\"Allowed\" 0)", cad.Run("(NORSAVAN_LicenseInfo)"));
        }
    }
}
