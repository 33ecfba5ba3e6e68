/*
 * Keeps the user's choice of table text height, either the sample label's height or a fixed manual
 * height, in a JSON file under the user's application data folder.
 */
using System;
using System.IO;
using System.Text.Json;

namespace NORSAVAN.Library.Audit
{
    internal sealed record AuditHeightSettings(bool UseSample, double? ManualHeight)
    {
        internal static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarvoLio", "GarvoLio Deviations", "Audit", "TableHeight.json");

        /// <summary>
        /// A missing, unreadable or malformed file, or a stored manual height that is not positive
        /// and finite, falls back to using the sample height.
        /// </summary>
        internal static AuditHeightSettings Load(string path)
        {
            try
            {
                AuditHeightSettings stored = JsonSerializer.Deserialize<AuditHeightSettings>(File.ReadAllText(path));
                if (stored is not null && (stored.ManualHeight is not { } height || IsValid(height))) return stored;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // An unreadable preference falls back to the sample height.
            }
            return new AuditHeightSettings(true, null);
        }

        /// <summary>
        /// Writes to a uniquely named temporary file and then moves it over the target. The final
        /// delete removes the temporary file when the write or move fails.
        /// </summary>
        internal void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(this));
                NORSAVAN.Library.FrameworkCompat.MoveOverwrite(temporary, path);
            }
            finally
            {
                File.Delete(temporary);
            }
        }

        internal static bool IsValid(double height) => FrameworkCompat.IsFinite(height) && height > 0;
    }
}
