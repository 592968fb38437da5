/*
 * Finds KNXnet/IP devices over UDP multicast and turns their replies into KnxDevice rows. Scan
 * opens one socket per chosen adapter, sends both frames built by Request, then polls every socket
 * in short Select slices until the timeout and passes each datagram to Parse. Parse checks the
 * header, locates the description blocks, and fills or updates an entry in a dictionary shared by
 * the whole scan. That dictionary is keyed by the responder's address and serial number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using a;

namespace KnxScanner
{
    /// <summary>
    /// KNXnet/IP search: a SEARCH_REQUEST and a SEARCH_REQUEST_EXTENDED go to the routing
    /// multicast group from each chosen adapter, and the SEARCH_RESPONSEs sent back to that
    /// adapter's endpoint are collected until the timeout.
    /// </summary>
    internal static class KnxDiscovery
    {
        static readonly IPEndPoint SearchGroup = new IPEndPoint(IPAddress.Parse("224.0.23.12"), 3671);
        const int SearchRequest = 0x0201, SearchResponse = 0x0202, SearchRequestExtended = 0x020B, SearchResponseExtended = 0x020C;
        const byte DeviceInfoDib = 0x01, SupportedFamiliesDib = 0x02, SecuredFamiliesDib = 0x06, RequestDibsSrp = 0x04;
        /// <summary>
        /// Service family ids as they appear in supported and secured family blocks; Parse derives
        /// Role and Secure from them.
        /// </summary>
        const byte TunnellingFamily = 0x04, RoutingFamily = 0x05, SecurityFamily = 0x09;

        internal sealed class NetworkAdapter
        {
            public NetworkAdapter(string id, string name, IPAddress address) { Id = id; Name = name; Address = address; }

            public string Id { get; }

            public string Name { get; }

            public IPAddress Address { get; }

            public string GetDisplayName() => Name + " (" + Address + ")";
        }

        /// <summary>
        /// Every adapter that is not down and has an IPv4 address, loopback included.
        /// </summary>
        public static List<NetworkAdapter> GetLocalAdapters()
        {
            var adapters = new List<NetworkAdapter>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus == OperationalStatus.Down) continue;
                IPAddress? v4 = n.GetIPProperties().UnicastAddresses.Select(u => u.Address)
                    .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
                if (v4 != null) adapters.Add(new NetworkAdapter(n.Id, n.Name, v4));
            }
            return adapters;
        }

        /// <summary>
        /// Searches from the adapter with the given id, or from all adapters when it is null, and
        /// returns one device per answering device; cancellation throws OperationCanceledException.
        /// </summary>
        public static List<KnxDevice> Scan(int timeoutMs, string? adapterId, CancellationToken token)
        {
            var sockets = new List<Socket>();
            var found = new Dictionary<string, KnxDevice>();
            var clock = Stopwatch.StartNew();
            try
            {
                // An adapterId that matches no current adapter leaves the socket list empty, so
                // the wait loop is skipped and an empty list is returned.
                foreach (NetworkAdapter adapter in GetLocalAdapters().Where(n => adapterId == null || n.Id == adapterId))
                {
                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    sockets.Add(socket);
                    // Port 0 lets the system pick a free port; the actual endpoint is read back
                    // and written into the requests, so replies reach this socket.
                    socket.Bind(new IPEndPoint(adapter.Address, 0));
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, adapter.Address.GetAddressBytes());
                    var own = (IPEndPoint)socket.LocalEndPoint;
                    socket.SendTo(Request(SearchRequest, own), SearchGroup);
                    socket.SendTo(Request(SearchRequestExtended, own), SearchGroup);
                }
                var buffer = new byte[1024];
                long left;
                // Stops at the timeout even if devices keep answering; the Count check also keeps
                // Select from being called with an empty list.
                while ((left = timeoutMs - clock.ElapsedMilliseconds) > 0 && sockets.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    // Select removes the non-readable sockets from the list it is given, so each
                    // pass needs a fresh copy.
                    var readable = new List<Socket>(sockets);
                    // The wait is in microseconds and capped at 50 ms, so cancellation is checked
                    // about every 50 ms; for example, 30 ms left gives 30000.
                    Socket.Select(readable, null, null, (int)Math.Min(left, 50) * 1000);
                    foreach (Socket socket in readable)
                    {
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        Parse(buffer, socket.ReceiveFrom(buffer, ref from), clock.ElapsedMilliseconds, found);
                    }
                }
                token.ThrowIfCancellationRequested();
            }
            finally
            {
                foreach (Socket socket in sockets) socket.Close();
            }
            return found.Values.ToList();
        }

        /// <summary>
        /// Header, then the HPAI of our own UDP endpoint; the extended request also asks for the
        /// device information, supported and secured service family DIBs.
        /// </summary>
        static byte[] Request(int service, IPEndPoint own)
        {
            // Header of length 6 with protocol version 1.0, the service id and a two-byte total
            // length patched below; then an 8-byte HPAI for IPv4 UDP.
            var frame = new List<byte> { 0x06, 0x10, (byte)(service >> 8), (byte)service, 0, 0, 0x08, 0x01 };
            frame.AddRange(own.Address.GetAddressBytes());
            frame.Add((byte)(own.Port >> 8));
            frame.Add((byte)own.Port);
            // The extended request appends a 6-byte parameter naming the three block types, padded
            // with one zero byte.
            if (service == SearchRequestExtended)
                frame.AddRange(new byte[] { 0x06, RequestDibsSrp, DeviceInfoDib, SupportedFamiliesDib, SecuredFamiliesDib, 0x00 });
            // Total length written big-endian after all parts are added: 14 for the basic request,
            // 20 for the extended one.
            frame[4] = (byte)(frame.Count >> 8);
            frame[5] = (byte)frame.Count;
            return frame.ToArray();
        }

        /// <summary>
        /// Reads a (extended) search response; the first response of a device creates it with the
        /// time since the search was sent, a later one adds its service families.
        /// </summary>
        static void Parse(byte[] b, int length, long elapsedMs, Dictionary<string, KnxDevice> found)
        {
            // The first 14 bytes hold the 6-byte header and the responder's 8-byte endpoint, from
            // which the IP and port are read.
            if (length < 14 || b[0] != 0x06 || b[1] != 0x10) return;
            int service = b[2] << 8 | b[3];
            if (service != SearchResponse && service != SearchResponseExtended) return;
            int info = -1, supported = -1, secured = -1;
            // Each block starts with its length and type. The walk stops at a block shorter than 2
            // bytes or one running past the received length, so the blocks found before that point
            // are kept.
            for (int i = 14; i + 2 <= length && b[i] >= 2 && i + b[i] <= length; i += b[i])
            {
                // Requiring at least 54 bytes covers every offset read below, up to the end of the
                // 30-byte name.
                if (b[i + 1] == DeviceInfoDib && b[i] >= 54) info = i;
                else if (b[i + 1] == SupportedFamiliesDib) supported = i;
                else if (b[i + 1] == SecuredFamiliesDib) secured = i;
            }
            if (info < 0) return;
            string ip = new IPAddress(new[] { b[8], b[9], b[10], b[11] }).ToString();
            string serial = Hex(b, info + 8, 6, string.Empty);
            // Keying on IP plus serial merges the basic and extended replies of one device into a
            // single entry.
            if (!found.TryGetValue(ip + serial, out KnxDevice? device))
            {
                // From the device block: the medium code, then programming mode from status bit 0.
                // The individual address prints as area.line.device, so 0x11 0x05 gives 1.1.5.
                // Serial, multicast, MAC and the zero-padded name follow.
                found[ip + serial] = device = new KnxDevice
                {
                    IP = ip, Port = b[12] << 8 | b[13], Serial = serial, ResponseMs = elapsedMs,
                    Medium = Medium(b[info + 2]), ProgrammingMode = (b[info + 3] & 1) != 0,
                    IndividualAddress = (b[info + 4] >> 4) + "." + (b[info + 4] & 0x0F) + "." + b[info + 5],
                    Multicast = new IPAddress(new[] { b[info + 14], b[info + 15], b[info + 16], b[info + 17] }).ToString(),
                    Mac = Hex(b, info + 18, 6, ":"),
                    Name = Encoding.GetEncoding(28591).GetString(b, info + 24, 30).Split('\0')[0],
                };
            }
            // Each reply with supported families overwrites Services and Role, while Secure is
            // only ever switched on.
            if (supported >= 0)
            {
                List<(byte Id, byte Version)> families = Families(b, supported);
                device.Services = Text(families);
                var roles = new List<string>();
                if (families.Any(f => f.Id == RoutingFamily)) roles.Add(Strings.acd());
                if (families.Any(f => f.Id == TunnellingFamily)) roles.Add(Strings.acf());
                device.Role = roles.Count > 0 ? string.Join(Strings.ach(), roles) : Strings.acg();
                device.Secure |= families.Any(f => f.Id == SecurityFamily);
            }
            if (secured >= 0)
            {
                device.SecuredServices = Text(Families(b, secured));
                device.Secure |= device.SecuredServices.Length > 0;
            }
        }

        static string Medium(byte code) =>
            code == 0x02 ? Strings.ada() : code == 0x04 ? Strings.adb() : code == 0x10 ? Strings.adc() : code == 0x20 ? Strings.acq() : code.ToString();

        static List<(byte Id, byte Version)> Families(byte[] b, int dib)
        {
            var families = new List<(byte, byte)>();
            // Id and version pairs follow the 2-byte block header; for example, 06 02 04 01 05 01
            // gives (04,1) and (05,1), which Text shows as 04v1, 05v1.
            for (int i = dib + 2; i + 1 < dib + b[dib]; i += 2) families.Add((b[i], b[i + 1]));
            return families;
        }

        static string Text(List<(byte Id, byte Version)> families) =>
            string.Join(", ", families.Select(f => f.Id.ToString("X2") + "v" + f.Version));

        static string Hex(byte[] b, int offset, int count, string separator) =>
            string.Join(separator, b.Skip(offset).Take(count).Select(x => x.ToString("X2")));
    }
}
