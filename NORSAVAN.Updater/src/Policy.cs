using System;
using System.IO;
using System.Linq;
using NORSAVAN.Model.Managers;

namespace NORSAVAN.Updater
{
    internal static class Policy
    {
        /// <summary>
        /// CAD programs whose open drawings an install would disturb.
        /// </summary>
        private static readonly string[] CadProcesses = { "nCad", "acad" };

        private static readonly byte[] MsiSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        /// <summary>
        /// Installer rules: at most three parts are kept, a fourth part must be 0. Bad or null
        /// input throws.
        /// </summary>
        internal static Version ParseVersion(string value)
        {
            if (!MsiVersion.TryParse(value, out var version))
                throw new FormatException("Неверный номер версии: " + value);
            return version;
        }

        internal static bool IsCad(string processName)
        {
            return CadProcesses.Contains(processName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An installer package is a compound file; anything else is rejected.
        /// </summary>
        internal static void VerifyMsi(string path)
        {
            var head = new byte[MsiSignature.Length];
            using (var file = File.OpenRead(path))
            {
                int read = file.Read(head, 0, head.Length);
                for (int i = 0; i < head.Length; i++)
                    if (read != head.Length || head[i] != MsiSignature[i])
                        throw new InvalidDataException("Загруженный файл не является пакетом установки MSI.");
            }
        }
    }
}
