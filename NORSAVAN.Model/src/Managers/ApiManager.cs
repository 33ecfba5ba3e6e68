/*
 * Talks to a remote license server over HTTP POST to log a user in, look up subscription licenses
 * and rename the computer, and caches the resulting UserInfo in _userInfo. Login calls
 * GetSubscriptionInfo with the machine id from PluginManager, then pairs each subscription license
 * with the installed plugin record that has the same code. Every request is built by Request and
 * sent through the _send delegate. Each reply then passes through ReadResponse, ReadErrors and
 * CheckAuthentication before any field is read. Failures map to three exception types:
 * LicenseServerUnavailableException for unreachable or overloaded servers,
 * LicenseServerResponseException for unexpected replies, and AuthenticationException for bad or
 * missing credentials.
 */
using NORSAVAN.Model.Exceptions;
using NORSAVAN.Model.Licensing;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace NORSAVAN.Model.Managers
{
    public class ApiManager : ISubscriptionApi
    {
        private readonly PluginManager _pluginManager;
        /// <summary>
        /// Sends one request and returns its response. The one-argument constructor supplies
        /// SendRequest; the other constructor lets a caller put a different transport in its place.
        /// </summary>
        private readonly Func<RestRequest, Task<RestResponse>> _send;
        /// <summary>
        /// Added to every request by Request.
        /// </summary>
        private readonly IDictionary<string, string> _headers = new Dictionary<string, string>
        {
            {"Accept", "application/json, text/plain, */*" },
            {"Accept-Language", "en-US,en;q=0.9,ru;q=0.8" },
            {"Content-Type", "application/json" },
            {"Connection", "keep-alive" },
            {"User-Agent", "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/112.0.0.0 Safari/537.36"}
        };

        /// <summary>
        /// Cached result of the last lookup. Logout sets it to null, and SaveComputerName requires
        /// it. Login stores it even when the computer is blocked or the limit is exhausted;
        /// GetSubscriptionInfo stores it only after a full parse.
        /// </summary>
        private UserInfo _userInfo;
        

        public ApiManager(PluginManager pluginManager) : this(pluginManager, SendRequest)
        {
        }

        public ApiManager(PluginManager pluginManager, Func<RestRequest, Task<RestResponse>> send)
        {
            _pluginManager = pluginManager;
            _send = send;
        }

        public async Task<UserInfo> Login(string email, string password)
        {
            // Any exception from GetSubscriptionInfo propagates, and _userInfo keeps its previous
            // value.
            var info = await GetSubscriptionInfo(email, password, _pluginManager.GetUUID()).ConfigureAwait(false);
            _userInfo = info;

            // In these two cases no license data was parsed, so Licenses stays an empty array and
            // SubscriptionLicenses keeps its empty default.
            if (info.HasComputerBlockedError || info.HasLimetExceededError)
            {
                return info;
            }
            
            var installed = _pluginManager.GetInstalledPlugins().ToArray();
            // Licenses whose ProgramCode has no installed plugin are dropped. For example,
            // licenses for codes A and B with only A installed give one PluginInfo.
            // SingleOrDefault throws if two installed plugins share a code.
            info.Licenses = info.SubscriptionLicenses.Select(license =>
            {
                var installedplugin = installed.SingleOrDefault(x => x.Code == license.ProgramCode);
                if (installedplugin == null)
                    return null;

                // The installed plugin record is filled in place with the license fields, and the
                // company name becomes its owner.
                installedplugin.LicenseType = license.LicenseType;
                installedplugin.SpentTrial = license.SpentTrial;
                installedplugin.ExpirationDate = license.ExpirationDate;
                installedplugin.Owner = info.Company;

                return installedplugin;

            }).Where(x => x != null).ToArray();
            _userInfo = info;
            return info;
        }

        public async Task<UserInfo> GetSubscriptionInfo(string email, string password, string computerId)
        {
            // Email must contain a non-space character, but password is only checked for null or
            // empty, so a whitespace password is still sent.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            {
                throw new AuthenticationException();
            }

            var request = Request("user/get-info");
            var model = new
            {
                email = email,
                password = password,
                computerId = computerId,
                computerName = Environment.MachineName
            };
            request.AddJsonBody(model);

            // ReadResponse handles transport and status failures first. The credential check then
            // runs before the blocked and limit flags are read, so a wrong password always
            // surfaces as AuthenticationException.
            var response = await _send(request).ConfigureAwait(false);
            var json = ReadResponse(response);
            var errors = ReadErrors(json);
            CheckAuthentication(errors);

            var info = new UserInfo
            {
                Email = email,
                Password = password,
                Licenses = Array.Empty<PluginInfo>(),
                HasComputerBlockedError = HasError(errors, "computerId", "Computer was blocked"),
                HasLimetExceededError = HasError(errors, "computerId", "Limit exhausted"),
                ServerDate = ReadServerDate(response)
            };

            // These two conditions return before the status check, so they reach the caller as
            // flags rather than as exceptions, even on a non-200 reply.
            if (info.HasComputerBlockedError || info.HasLimetExceededError)
            {
                return info;
            }

            // Any other status, or any remaining error entry, counts as an unexpected reply. A 400
            // whose errors name some other field lands here.
            if (response.StatusCode != HttpStatusCode.OK || (errors != null && errors.HasValues))
            {
                throw new LicenseServerResponseException();
            }

            // A missing or non-array licenses field is rejected. An empty array is accepted and
            // gives no licenses.
            if (!(json["licenses"] is JArray licenses))
            {
                throw new LicenseServerResponseException();
            }

            // A field that is absent or JSON null becomes null, and a field of any non-string type
            // throws.
            info.Company = OptionalText(json, "companyName");
            info.ComputerName = OptionalText(json, "computerName");
            info.AccessToken = OptionalText(json, "accessToken");
            try
            {
                // Each element must be an object with non-blank programCode and licenseType, and
                // an expirationDate with a four-digit year and one- or two-digit month and day.
                // For example, month written "3" and day written "05" matches yyyy-M-dd.
                info.SubscriptionLicenses = licenses.Select(value =>
                {
                    if (!(value is JObject license))
                    {
                        throw new LicenseServerResponseException();
                    }
                    // If Value<string> cannot convert a token, the exception lands in the catch
                    // below.
                    var programCode = license.Value<string>("programCode");
                    var licenseType = license.Value<string>("licenseType");
                    if (string.IsNullOrWhiteSpace(programCode) ||
                        string.IsNullOrWhiteSpace(licenseType) ||
                        !DateTime.TryParseExact(
                            license.Value<string>("expirationDate"),
                            new[] { "yyyy-MM-dd", "yyyy-M-d", "yyyy-MM-d", "yyyy-M-dd" },
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None,
                            out var expirationDate))
                    {
                        throw new LicenseServerResponseException();
                    }
                    return new LicenseInfo
                    {
                        ProgramCode = programCode,
                        LicenseType = licenseType,
                        ExpirationDate = expirationDate.Date,
                        SpentTrial = license.Value<string>("spentTrial"),
                        TrialUnavailable = !string.IsNullOrWhiteSpace(license.Value<string>("spentTrial"))
                    };
                }).ToArray();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidCastException || ex is FormatException)
            {
                throw new LicenseServerResponseException();
            }
            _userInfo = info;
            return info;
        }

        /// <summary>
        /// Clears only the local cache; no request is sent.
        /// </summary>
        public Task Logout(string id)
        {
            _userInfo = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// May return null before login or after Logout.
        /// </summary>
        public Task<UserInfo> GetUserInfo() => Task.FromResult(_userInfo);

        public async Task SaveComputerName(string computerName)
        {
            // Credentials come from the cached login, so a prior successful lookup is required.
            if (_userInfo == null)
            {
                throw new AuthenticationException();
            }

            var request = Request("user/computer-rename");
            var model = new
            {
                email = _userInfo.Email,
                password = _userInfo.Password,
                computerId = _pluginManager.GetUUID(),
                computerName = computerName
            };
            request.AddJsonBody(model);

            var response = await _send(request).ConfigureAwait(false);
            var json = ReadResponse(response);
            var errors = ReadErrors(json);
            CheckAuthentication(errors);

            // Success needs a 200 status, no error entries, and a string computerName in the
            // reply. The cache then takes the server's value rather than the argument.
            if (response.StatusCode != HttpStatusCode.OK || (errors != null && errors.HasValues) || json["computerName"]?.Type != JTokenType.String)
            {
                throw new LicenseServerResponseException();
            }

            _userInfo.ComputerName = json.Value<string>("computerName");
        }

        private RestRequest Request(string method)
        {
            // The base address is read from the NORSAVAN_LICENSE_SERVER environment variable, with
            // a built-in default, and the method name is appended after /manager/api/. For
            // example, "user/get-info" becomes base + "/manager/api/user/get-info". Every request
            // is a POST.
            var request = new RestRequest((Environment.GetEnvironmentVariable("NORSAVAN_LICENSE_SERVER") ?? "https://garvolio.com") + "/manager/api/" + method, Method.Post);
            request.AddHeaders(_headers);
            return request;
        }

        private static async Task<RestResponse> SendRequest(RestRequest request)
        {
            // A new client is created for each request and disposed once the response arrives.
            using (var client = new RestClient(CreateClientOptions()))
            {
                return await client.ExecuteAsync(request).ConfigureAwait(false);
            }
        }

        private static RestClientOptions CreateClientOptions()
        {
            // With ThrowOnAnyError false, HTTP and transport failures come back as a response
            // status instead of an exception, for ReadResponse to classify. The timeout is ten
            // seconds.
            return new RestClientOptions
            {
                ThrowOnAnyError = false,
                Timeout = TimeSpan.FromSeconds(10)
            };
        }

        private static JObject ReadResponse(RestResponse response)
        {
            // Status 0 means no HTTP response was received. No response, status 0, any 5xx, 408
            // and 429 all mean the server is unavailable. Other 4xx codes fall through, and their
            // bodies are parsed.
            if (response == null ||
                response.StatusCode == 0 ||
                (int)response.StatusCode >= 500 ||
                response.StatusCode == HttpStatusCode.RequestTimeout ||
                response.StatusCode == (HttpStatusCode)429)
            {
                throw new LicenseServerUnavailableException();
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new AuthenticationException();
            }
            try
            {
                // DateParseHandling.None keeps date-like strings as raw text for TryParseExact.
                // Null content becomes an empty string, and JObject.Load throws a JsonException
                // for that or for any non-object JSON, which is turned into
                // LicenseServerResponseException.
                using (var reader = new JsonTextReader(new System.IO.StringReader(response.Content ?? "")) { DateParseHandling = DateParseHandling.None })
                {
                    return JObject.Load(reader);
                }
            }
            catch (JsonException)
            {
                throw new LicenseServerResponseException();
            }
        }

        private static string OptionalText(JObject json, string field)
        {
            var value = json[field];
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }
            if (value.Type != JTokenType.String)
            {
                throw new LicenseServerResponseException();
            }
            return (string)value;
        }

        /// <summary>
        /// errors may be absent, null or an object; any other type, such as an array, is rejected.
        /// </summary>
        private static JObject ReadErrors(JObject json)
        {
            var value = json["errors"];
            if (value == null || value.Type == JTokenType.Null) return null;
            if (value is JObject errors) return errors;
            throw new LicenseServerResponseException();
        }

        private static bool HasError(JObject errors, string field, string text)
        {
            // Returns false when errors is null or the field is missing.
            if (errors?[field] is not { } value) return false;
            // The field may hold a single string or an array of strings, compared exactly. For
            // example, {"computerId":["Limit exhausted"]} matches "Limit exhausted"; a number or
            // nested object never matches.
            if (value is not JArray array) return value.Type == JTokenType.String && (string)value == text;
            return array.Any(x => x.Type == JTokenType.String && (string)x == text);
        }

        private static void CheckAuthentication(JObject errors)
        {
            // The credential message is accepted under either field.
            if (HasError(errors, "email", "Email does not exist or the password is wrong") ||
                HasError(errors, "password", "Email does not exist or the password is wrong"))
            {
                throw new AuthenticationException();
            }
        }

        private static DateTime? ReadServerDate(RestResponse response)
        {
            // The header name is matched case-insensitively, and "r" is the RFC 1123 pattern. A
            // missing header gives null, parsing fails, and the result is null. Otherwise the
            // value is converted to local time and truncated to the date.
            var header = response.Headers?.FirstOrDefault(x => string.Equals(x.Name, "Date", StringComparison.OrdinalIgnoreCase))?.Value?.ToString();
            return DateTimeOffset.TryParseExact(header, "r", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var date)
                ? date.LocalDateTime.Date
                : null;
        }

    }
}
