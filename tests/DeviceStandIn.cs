using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace KnxScanner.Tests
{
    /// <summary>
    /// Runs stubs/knx_device.py on loopback with a device list the tests rewrite.
    /// </summary>
    public sealed class DeviceStandIn : IDisposable
    {
        /// <summary>
        /// The file starts empty, but the constructor writes "[]" into it before the script starts.
        /// </summary>
        readonly string list = Path.GetTempFileName();
        readonly Process process;

        public DeviceStandIn()
        {
            Answer();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "knx_device.py")}\" \"{list}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            // Blocks until the script reports it is ready, so no test scans before it answers.
            Assert.Equal("ready", process.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Sets the devices that answer from now on.
        /// </summary>
        public void Answer(params string[] devices) => File.WriteAllText(list, "[" + string.Join(",", devices) + "]");

        /// <summary>
        /// The serial is "00FA" plus the address digits padded to 8, e.g. "1.1.7" gives
        /// "00FA00000117". Each services pair is a family id and a version.
        /// </summary>
        public static string Device(string name, string address, string mac, bool programming = false) =>
            $"{{\"name\": \"{name}\", \"address\": \"{address}\", \"serial\": \"00FA{address.Replace(".", "").PadLeft(8, '0')}\", " +
            $"\"mac\": \"{mac}\", \"programming\": {(programming ? "true" : "false")}, \"services\": [[2, 1], [4, 1], [5, 1]]}}";

        public void Dispose()
        {
            // The process is stopped before its list file is deleted.
            process.Kill();
            File.Delete(list);
        }
    }
}
