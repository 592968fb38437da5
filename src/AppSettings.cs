using System;
using System.IO;
using System.Web.Script.Serialization;
using App.Licensing;

namespace KnxScanner
{
    /// <summary>
    /// User settings, serialized as JSON by SettingsStore.
    /// </summary>
    internal sealed class AppSettings
    {
        public bool UseDarkTheme { get; set; }

        /// <summary>
        /// The language variant.
        /// </summary>
        public SlotKind State { get; set; }

        /// <summary>
        /// Key of the saved network adapter; null stands for all interfaces.
        /// </summary>
        public string? Title { get; set; }

        /// <summary>
        /// Mirrors the activity log into a file under GetDataFolder().
        /// </summary>
        public bool Enabled { get; set; }

        public string? DataFolder { get; set; }

        /// <summary>
        /// Set once the welcome dialog has been shown.
        /// </summary>
        public bool ShowPreview { get; set; }

        public int Interval { get; set; } = 10;

        /// <summary>
        /// Saved column order of the results grid.
        /// </summary>
        public string? BackupFolder { get; set; }

        /// <summary>
        /// Address of the update manifest; when empty UpdateChecker uses its own.
        /// </summary>
        public string? UpdateUrl { get; set; }

        public string GetDataFolder() => string.IsNullOrEmpty(DataFolder) ? SettingsStore.Folder : DataFolder!;
    }

    /// <summary>
    /// Loads the settings once and writes them back on Save; like LicenseStorage, a missing or
    /// malformed file gives the defaults and write errors are swallowed.
    /// </summary>
    internal static class SettingsStore
    {
        private const string SettingsFileName = "settings.json";

        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        private static AppSettings? current;

        /// <summary>
        /// The program's app-data folder, the one LicenseStorage keeps its file in.
        /// </summary>
        internal static string Folder
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), a.Strings.apu());
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static string FilePath => Path.Combine(Folder, SettingsFileName);

        public static AppSettings GetCurrent()
        {
            if (current == null)
            {
                try { current = Serializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)); }
                catch { }
                current ??= new AppSettings();
            }
            return current;
        }

        public static void Save()
        {
            try { File.WriteAllText(FilePath, Serializer.Serialize(GetCurrent())); }
            catch { }
        }
    }
}
