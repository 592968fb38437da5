using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace KnxScanner
{
    /// <summary>
    /// One entry of the update manifest, a JSON object with these three members.
    /// </summary>
    internal sealed class UpdateInfo
    {
        public string Version { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public string Notes { get; set; } = string.Empty;
    }

    internal static class UpdateChecker
    {
        /// <summary>
        /// The manifest on the vendor host of LicenseManager.Api; AppSettings.UpdateUrl overrides it.
        /// </summary>
        private const string ManifestUrl = "https://api.vendor.example/update.json";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// The newer version the last check found.
        /// </summary>
        public static UpdateInfo? LatestUpdate { get; private set; }

        public static string FormatCurrentVersion() => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Returns the manifest's entry when its version is newer than current; the same or an
        /// older version, an unreachable address or a malformed manifest give null.
        /// </summary>
        public static async Task<UpdateInfo?> CheckForUpdateAsync(string current)
        {
            try
            {
                string? url = SettingsStore.GetCurrent().UpdateUrl;
                UpdateInfo info = Serializer.Deserialize<UpdateInfo>(await Http.GetStringAsync(string.IsNullOrEmpty(url) ? ManifestUrl : url));
                if (new Version(info.Version) <= new Version(current)) return null;
                return LatestUpdate = info;
            }
            catch
            {
                return null;
            }
        }
    }
}
