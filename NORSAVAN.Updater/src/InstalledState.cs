using System;
using System.IO;
using Microsoft.Win32;

namespace NORSAVAN.Updater
{
    /// <summary>
    /// What the installer left in the registry, read once at start.
    /// </summary>
    internal sealed class InstalledState
    {
        internal InstalledState(bool keyExists, string version, string installFolder, Func<string, bool> fileExists)
        {
            Version = version;
            bool validVersion;
            // Only FormatException marks the version as invalid. Any other exception from
            // ParseVersion leaves the constructor.
            try { Policy.ParseVersion(version); validVersion = true; }
            catch (FormatException) { validVersion = false; }
            Installed = keyExists && validVersion;
            // A missing key gives false for both Installed and NeedsRepair. With the key present,
            // a bad version, a blank folder or a missing updater executable means repair.
            NeedsRepair = keyExists && (!validVersion || string.IsNullOrWhiteSpace(installFolder) ||
                !fileExists(Path.Combine(installFolder, "Updater", "NORSAVAN.Updater.exe")));
        }

        internal bool Installed { get; }

        internal bool NeedsRepair { get; }

        internal string Version { get; }

        internal static InstalledState Read()
        {
            // The 64-bit view is opened explicitly, so a 32-bit process reads the same key as a
            // 64-bit one.
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var installer = machine.OpenSubKey(@"SOFTWARE\GarvoLio\BD Deviation\Installer"))
                return new InstalledState(installer != null, installer?.GetValue("Version") as string,
                    installer?.GetValue("InstallFolder") as string, File.Exists);
        }
    }
}
