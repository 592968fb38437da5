using System.Collections.Generic;
using System.Threading;

namespace KnxScanner
{
    internal static class KnxDiscovery
    {
        internal sealed class NetworkAdapter
        {
            public string Id { get; set; } = string.Empty;
            public string GetDisplayName() => Id;
        }

        public static List<NetworkAdapter> GetLocalAdapters() => new List<NetworkAdapter>();

        public static List<KnxDevice> Scan(int timeoutMs, string? adapterId, CancellationToken token) => new List<KnxDevice>();
    }
}
