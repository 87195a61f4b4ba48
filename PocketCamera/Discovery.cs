/*
 * Advertises this install over multicast DNS on each active, non-loopback IPv4 address and answers
 * queries that mention it. For each address, Start builds one response packet and binds a UDP
 * socket to port 5353 on the mDNS group for that adapter. It then runs two background loops on
 * that socket: one replies to matching queries, the other re-announces every ten seconds. Both
 * loops watch the shared stop token, and Dispose cancels it before closing the sockets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PocketCamera;

// DNS-SD/mDNS (RFC 6763 + RFC 6762): announces
// _pocketcam._tcp.local with a TXT carrying the install id, and answers
// service queries. One socket per LAN adapter.
internal sealed class Discovery : IDisposable
{
    readonly string id;
    readonly Action<string> log;
    readonly List<UdpClient> sockets = new();
    readonly CancellationTokenSource stop = new();
    const string Service = "_pocketcam._tcp.local";
    public Discovery(string identifier, Action<string> logger)
    { id = identifier; log = logger; }

    /// <summary>
    /// Writes the low 16 bits in network order, so 38443 becomes 0x96, 0x2B.
    /// </summary>
    static void U16(Stream s, int n) { s.WriteByte((byte)(n >> 8)); s.WriteByte((byte)n); }
    static void U32(Stream s, int n) { U16(s, n >> 16); U16(s, n); }
    /// <summary>
    /// Encodes DNS labels without compression: "pc-x.local" becomes 4 "pc-x" 5 "local" 0, and a
    /// trailing dot is trimmed first.
    /// </summary>
    static byte[] Name(string value)
    {
        using var m = new MemoryStream();
        foreach (var part in value.TrimEnd('.').Split('.'))
        {
            var b = Encoding.UTF8.GetBytes(part);
            m.WriteByte((byte)b.Length); m.Write(b, 0, b.Length);
        }
        m.WriteByte(0);
        return m.ToArray();
    }
    /// <summary>
    /// Emits name, type, class IN with the mDNS cache-flush bit when unique, a 30-second TTL, then
    /// length-prefixed data.
    /// </summary>
    static byte[] Record(string name, int type, byte[] data, bool unique)
    {
        using var m = new MemoryStream();
        var n = Name(name); m.Write(n, 0, n.Length);
        U16(m, type); U16(m, unique ? 0x8001 : 1); U32(m, 30);
        U16(m, data.Length); m.Write(data, 0, data.Length);
        return m.ToArray();
    }
    byte[] Announcement(IPAddress ip)
    {
        var host = "pc-" + id + ".local";
        var instance = "PocketCamera-" + id + "._pocketcam._tcp.local";
        using var answer = new MemoryStream();
        // Header: id 0, flags 0x8400 (authoritative response), no questions, four answers, no
        // authority or additional records.
        U16(answer, 0); U16(answer, 0x8400); U16(answer, 0); U16(answer, 4);
        U16(answer, 0); U16(answer, 0);
        // SRV data is priority 0, weight 0, port 38443, then the target host name.
        using var service = new MemoryStream(); U16(service, 0); U16(service, 0); U16(service, 38443);
        var b = Name(host); service.Write(b, 0, b.Length);
        using var txt = new MemoryStream();
        // Each TXT string is preceded by its own length byte.
        foreach (var text in new[] { "id=" + id, "v=1", "name=" + Environment.MachineName })
        { var v = Encoding.UTF8.GetBytes(text); txt.WriteByte((byte)v.Length); txt.Write(v, 0, v.Length); }
        // PTR (12) is shared because other instances may own the same service name; SRV (33), TXT
        // (16) and A (1) belong only to this instance.
        var records = new[] {
            Record(Service, 12, Name(instance), false), Record(instance, 33, service.ToArray(), true),
            Record(instance, 16, txt.ToArray(), true), Record(host, 1, ip.GetAddressBytes(), true)
        };
        foreach (var r in records) answer.Write(r, 0, r.Length);
        return answer.ToArray();
    }
    public void Start()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        foreach (var address in nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
        {
            // Declared outside the try so a socket that fails partway through setup can still be
            // disposed in the catch.
            UdpClient udp = null;
            try
            {
                var ip = address.Address;
                udp = new UdpClient(AddressFamily.InterNetwork)
                    {
                        ExclusiveAddressUse = false  // reuse, not exclusive
                    };
                // Address reuse must be set before Bind so several sockets, and other mDNS
                // responders, can share port 5353.
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
                udp.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), ip);
                // Sends leave through the adapter whose address the A record carries.
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, ip.GetAddressBytes());
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                sockets.Add(udp);
                // Built once per address, so every reply on this socket advertises that address.
                var response = Announcement(ip);
                _ = Task.Run(async () =>
                {
                    while (!stop.IsCancellationRequested)
                    {
                        try
                        {
                            var r = await udp.ReceiveAsync();
                            // ASCII text is only used for substring search; label bytes keep the
                            // names readable.
                            var query = Encoding.ASCII.GetString(r.Buffer);
                            // Needs a full 12-byte header and a clear QR bit, so responses are
                            // ignored, including this socket's own looped-back announcements.
                            if (r.Buffer.Length >= 12 && (r.Buffer[2] & 0x80) == 0 &&
                                (query.IndexOf("pocketcam", StringComparison.OrdinalIgnoreCase) >= 0
                                 || query.IndexOf("pc-" + id, StringComparison.OrdinalIgnoreCase) >= 0))
                                await udp.SendAsync(response, response.Length, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));
                        }
                        catch (ObjectDisposedException) { return; }
                        catch (SocketException)
                        { if (stop.IsCancellationRequested) return; }
                    }
                });
                _ = Task.Run(async () =>
                {
                    while (!stop.IsCancellationRequested)
                    {
                        // A failed send is retried at the next announcement; only stopping ends the loop.
                        try { await udp.SendAsync(response, response.Length, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353)); } catch (SocketException) { }
                        // Cancelling the token makes the delay throw, which ends the loop without
                        // waiting out the ten seconds.
                        try { await Task.Delay(10000, stop.Token); } catch { return; }
                    }
                });
            }
            catch (Exception e) { log("Discovery: " + e.Message); udp?.Dispose(); }
        }
        if (sockets.Count == 0) log("No usable LAN interface for discovery");
    }
    public void Dispose()
    {
        // Cancelling first means receive loops that hit a SocketException from the closing sockets
        // return instead of retrying.
        stop.Cancel();
        foreach (var s in sockets) s.Dispose();
        stop.Dispose();
    }
}
