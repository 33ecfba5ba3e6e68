/*
 * Discovers installed plugins by walking the ApplicationPlugins folder under Program Files for
 * pluginInfo.json files and deserializing each into PluginInfo. Activation keys are stored in and
 * read from the local machine registry under a subkey named after each plugin's Name.
 * GetActivatedPlugins combines a plugin's key with a derived serial number, an expiration date and
 * the latest version fetched from the license server, and CompareLatestVersion uses that version
 * to flag plugins as obsolete. GetUUID supplies the machine id that ApiManager sends with its
 * requests.
 */
using NORSAVAN.Common.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NORSAVAN.Model.Managers
{
    public class PluginInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public string Code { get; set; }
        public string Url { get; set; }
        public string SerialNumber { get; set; }
        public string ActivationKey { get; set; }
        public string LicenseType { get; set; }
        public string SpentTrial { get; set; }
        public string Owner { get; set; }
        public DateTime ExpirationDate { get; set; }
        public bool Obsolete { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public bool? IsLastVersion { get; private set; }
        /// <summary>
        /// IsLastVersion is true when the versions are equal and false when the current one is
        /// older. It stays null when either fails to parse or when the current one is newer.
        /// Obsolete is set only for false; for example, 1.2 against 1.3 gives false and Obsolete
        /// true.
        /// </summary>
        public void CompareLatestVersion(string latestVersion)
        {
            IsLastVersion = null;
            if (TryParseVersion(Version, out var current) &&
                TryParseVersion(latestVersion, out var latest))
            {
                var comparison = current.CompareTo(latest);
                if (comparison <= 0)
                {
                    IsLastVersion = comparison == 0;
                }
            }
            Obsolete = IsLastVersion == false;
        }

        private bool TryParseVersion(string value, out Version parsed)
        {
            // For this code, versions must also pass the MsiVersion limits.
            if (Code == "3578")
            {
                return MsiVersion.TryParse(value, out parsed);
            }
            return System.Version.TryParse(value, out parsed);
        }
    }

    public class PluginManager
    {
        private readonly JsonSerializer _serializer;

        public PluginManager(JsonSerializer serializer)
        {
            _serializer = serializer;
        }

        /// <summary>
        /// Files that cannot be read or deserialized, and entries without a Code, are skipped
        /// silently.
        /// </summary>
        public PluginInfo[] GetInstalledPlugins()
        {
            var plugins = new List<PluginInfo>();
            foreach (var file in FindInstalledPlugins())
            {
                try
                {
                    var content = File.ReadAllText(file);
                    var plugin = _serializer.Deserialize<PluginInfo>(content);
                    if (plugin == null || string.IsNullOrWhiteSpace(plugin.Code)) continue;
                    plugins.Add(plugin);
                }
                catch (Exception)
                {
                }
            }
            return plugins.ToArray();
        }

        public PluginInfo GetInstalledSubscriptionProduct(string code)
        {
            // For this code, a parsable version in the installer registry entry wins, and the
            // record gets a fixed name. Read errors and unparsable values fall back to the plugin
            // files.
            if (code == "3578")
            {
                try
                {
                    var version = ReadInstallerVersion();
                    if (Version.TryParse(version, out _))
                    {
                        return new PluginInfo { Code = code, Name = "BD Deviation", Version = version };
                    }
                }
                catch (Exception error) when (IsReadError(error))
                {
                }
            }
            return GetInstalledPlugins().FirstOrDefault(plugin => plugin.Code == code);
        }

        protected virtual string ReadInstallerVersion()
        {
            // The 64-bit registry view is opened explicitly, whatever the bitness of the process.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var installer = hklm.OpenSubKey(@"SOFTWARE\GarvoLio\BD Deviation\Installer"))
            {
                return installer?.GetValue("Version") as string;
            }
        }

        /// <summary>
        /// Only plugins with a registry activation key are included. Each one makes a blocking
        /// network call through GetLatestVersion.
        /// </summary>
        public PluginInfo[] GetActivatedPlugins()
        {
            var installed = GetInstalledPlugins();
            var activated = new List<PluginInfo>();
            foreach (var plugin in installed)
            {
                var activationKey = GetActivationKey(plugin);
                if (activationKey == null)
                    continue;

                plugin.ActivationKey = activationKey;
                // Substring needs the code to have at least four characters.
                plugin.SerialNumber = GenerateSerialNumber(plugin.Code);
                plugin.ExpirationDate = GetExpirationDate(activationKey);

                var version = GetLatestVersion(plugin);
                plugin.CompareLatestVersion(version);

                activated.Add(plugin);
            }
            return activated.ToArray();
        }

        public PluginInfo GetActivatedPlugin(string code)
        {
            var plugins = GetActivatedPlugins();
            // SingleOrDefault throws if two activated plugins share the code.
            var plugin = plugins.SingleOrDefault(x => x.Code == code);
            return plugin;
        }

        /// <summary>
        /// Needs write access to the local machine hive. CreateSubKey keeps existing keys, so
        /// saving twice overwrites only the value.
        /// </summary>
        public void SaveActivationKey(PluginInfo plugin, string activationKey)
        {
            var software = Registry.LocalMachine.OpenSubKey("Software", true);
            software.CreateSubKey("GarvoLio");

            var garvolio = software.OpenSubKey("GarvoLio", true);
            garvolio.CreateSubKey(plugin.Name);

            var program = garvolio.OpenSubKey(plugin.Name, true);
            program.SetValue("ActivationKey", activationKey);
        }

        public string GetActivationKey(PluginInfo plugin)
        {
            // Returns null when any key on the path is missing.
            var software = Registry.LocalMachine.OpenSubKey("Software");
            var garvolio = software?.OpenSubKey("GarvoLio");
            var program = garvolio?.OpenSubKey(plugin.Name);
            if (program == null)
                return null;

            return program.GetValue("ActivationKey").ToString();
        }

        /// <summary>
        /// Any failure, whether network, timeout or JSON, returns null, which CompareLatestVersion
        /// turns into IsLastVersion null.
        /// </summary>
        public string GetLatestVersion(PluginInfo plugin)
        {
            try
            {
                // Uses the same environment variable and default base address as ApiManager, with
                // the code escaped into the query.
                var request = WebRequest.Create((Environment.GetEnvironmentVariable("NORSAVAN_LICENSE_SERVER") ?? "https://garvolio.com") + "/site/program-version?app_code=" + Uri.EscapeDataString(plugin.Code));
                request.Method = "GET";
                // Both the connect and the read timeouts are ten seconds.
                request.Timeout = 10_000;
                if (request is HttpWebRequest web)
                    web.ReadWriteTimeout = 10_000;
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {

                    var json = JObject.Parse(reader.ReadToEnd());
                    var version = json.Value<string>("Version");
                    return version;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs the blocking call on the thread pool.
        /// </summary>
        public virtual Task<string> GetLatestVersionAsync(PluginInfo plugin) =>
            Task.Run(() => GetLatestVersion(plugin));

        public string GenerateSerialNumber(string appCode)
        {
            var format = "ABCD EFTG {0} 1234 5678 JKLO";
            // For example, code "1234" gives "ABCD EFTG 1234 1234 5678 JKLO".
            var _0 = appCode.Substring(0, 1);
            var _1 = appCode.Substring(1, 1);
            var _2 = appCode.Substring(2, 1);
            var _3 = appCode.Substring(3, 1);

            return string.Format(format, _0 + _1 + _2 + _3);
        }

        /// <summary>
        /// The key is the first digit of GetDateKey, then the first digit of appCode, then a space
        /// and the hex value of the second character of the serial's first group. With the format
        /// above, that character is 'B', so appCode "3…" gives "&lt;digit&gt;3 11".
        /// </summary>
        public string GenerateActivationKey(string appCode, string serialNumber)
        {
            var dateKey = GetDateKey();
            var key = Convert.ToInt32(dateKey[0].ToString());
            var code = Convert.ToInt32(appCode.Substring(0, 1));
            var number = HexToInt(serialNumber.Split(' ')[0][1]);
            return $"{key}{code} {number}";
        }


        public bool IsActivationKeyValie(string appCode, string serialNumber, string activationKey)
        {
            try
            {
                // Takes the third space-separated part, halves it with integer division and
                // subtracts appCode's first digit. For example, appCode "3…" with third part 916
                // or 917 gives 458 - 3 = 455 and passes. Any parse or index failure returns false.
                var key = Convert.ToInt32(activationKey.Split(' ')[2]) / 2;
                var code = Convert.ToInt32(appCode.Substring(0, 1));
                return key - code == 455; // magic number
            }
            catch
            {
                return false;
            }
        }

        public DateTime GetActivationDate(string activationKey)
        {
            // Throws when the key has no third part or that part is not an integer.
            var value = Convert.ToInt32(activationKey.Split(' ')[2]);
            return new DateTime(985, 1, 1);
        }

        public DateTime GetExpirationDate(string activationKey)
        {
            var activationDate = GetActivationDate(activationKey);
            // Expiration is one year after the activation date.
            return activationDate.AddYears(1);
        }

        /// <summary>
        /// An iterative depth-first walk with an explicit stack. Reparse points such as links and
        /// junctions are not followed, which avoids cycles. Unreadable directories are skipped. The
        /// results are produced lazily, and file names are matched case-insensitively.
        /// </summary>
        private IEnumerable<string> FindInstalledPlugins()
        {
            var pluginsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "ApplicationPlugins");
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(pluginsPath));

            while (pending.Count > 0)
            {
                FileSystemInfo[] entries;
                try
                {
                    entries = GetPluginEntries(pending.Pop());
                }
                catch (Exception error) when (IsReadError(error))
                {
                    continue;
                }
                foreach (var entry in entries)
                {
                    if (entry is DirectoryInfo directory)
                    {
                        if ((entry.Attributes & FileAttributes.ReparsePoint) == 0)
                            pending.Push(directory);
                        continue;
                    }

                    if (entry.Name.Equals("pluginInfo.json", StringComparison.OrdinalIgnoreCase))
                        yield return entry.FullName;
                }
            }
        }

        /// <summary>
        /// Virtual, so the directory listing can be substituted.
        /// </summary>
        protected virtual FileSystemInfo[] GetPluginEntries(DirectoryInfo directory) => directory.GetFileSystemInfos();

        /// <summary>
        /// Only I/O, access and security errors are treated as skippable; any other exception
        /// propagates.
        /// </summary>
        private static bool IsReadError(Exception error) =>
            error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException;

        public string GetUUID()
        {
            // Returns null when the key or the LastConfig value is missing.
            using (var hklm = Registry.LocalMachine.OpenSubKey(@"SYSTEM\HardwareConfig"))
            {
                if (hklm == null)
                {
                    return null;
                }

                var data = hklm.GetValue("LastConfig");
                if (data == null)
                {
                    return null;
                }

                // Only leading and trailing braces are stripped; for example, "{AB-12}" becomes
                // "AB-12".
                return data.ToString().Trim(new char[] { '{', '}' });    
            }
        }

        private string GetDateKey()
        {
            var dateYear = DateTime.Today.Year;
            var dateMonth = DateTime.Today.Month;
            var dateDay = DateTime.Today.Day;

            // For example, month 3 and day 5 add 90 + 5 = 95 to year * 365.
            var hash = dateYear * 365 + dateMonth * 30 + dateDay;

            return hash.ToString();
        }

        private int HexToInt(string str)
        {
            return HexToInt(str[0]);
        }

        /// <summary>
        /// Case-insensitive; letters count from 'A' as 10 and digits from '0'. For example, 'b'
        /// gives 11 and '7' gives 7.
        /// </summary>
        private int HexToInt(char hexChar)
        {
            hexChar = char.ToUpper(hexChar);
            if (hexChar >= 'A')
                return 10 + (hexChar - 'A');
            else
                return hexChar - '0';
        }
    }

}
