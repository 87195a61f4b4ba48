/*
 * Checks that the host's multicast DNS responder answers a PTR query for _pocketcam._tcp.local
 * with PTR, SRV, TXT and A records carrying its port, its host id and the LAN address. The test
 * joins the group on the LAN interface and waits for one announcement first. It then queries and
 * parses the uncompressed answer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace PocketCamera.Tests
{
    [Collection("desktop")]
    public class DiscoveryTests
    {
        readonly Desktop desktop;
        public DiscoveryTests(Desktop desktop) { this.desktop = desktop; }

        [Fact]
        public void QueryOnTheLanGetsServiceRecords()
        {
            IPAddress group = IPAddress.Parse("224.0.0.251"), lan = IPAddress.Parse("198.18.0.1");
            using (var udp = new UdpClient(AddressFamily.InterNetwork))
            {
                // Address reuse lets this socket share port 5353 with the host's own responder.
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
                udp.JoinMulticastGroup(group, lan);
                // Queries leave through the LAN interface, the same one the group was joined on.
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, lan.GetAddressBytes());
                // Right after an announcement, the next one is ten seconds off, so a reply within two
                // seconds of the query answers it.
                udp.Client.ReceiveTimeout = 11000;
                IPEndPoint from = null;
                byte[] answer;
                // The high bit of flags byte 2 marks a response, so queries seen on the group are
                // skipped.
                do answer = udp.Receive(ref from); while ((answer[2] & 0x80) == 0);
                udp.Client.ReceiveTimeout = 2000;
                // One question: PTR, class IN, for the service name.
                var query = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
                foreach (string label in "_pocketcam._tcp.local".Split('.')) { query.Add((byte)label.Length); query.AddRange(Encoding.ASCII.GetBytes(label)); }
                // These bytes are the zero that ends the name, type 12 (PTR) and class 1 (IN).
                query.AddRange(new byte[] { 0, 0, 12, 0, 1 });
                udp.Send(query.ToArray(), query.Count, new IPEndPoint(group, 5353));
                do answer = udp.Receive(ref from); while ((answer[2] & 0x80) == 0);

                // The host writes names without compression: length-prefixed labels up to a zero.
                var records = new Dictionary<int, (string name, byte[] data)>();
                int at = 12;
                // Bytes 6–7 give the count of answer records.
                for (int i = 0; i < (answer[6] << 8 | answer[7]); i++)
                {
                    var name = new StringBuilder();
                    for (int n; (n = answer[at++]) != 0; at += n) name.Append(Encoding.UTF8.GetString(answer, at, n)).Append('.');
                    // After the name come type (2 bytes), class (2) and TTL (4), so the data
                    // length sits at offsets 8–9. Records are keyed by type, so a later record of
                    // the same type replaces an earlier one.
                    int type = answer[at] << 8 | answer[at + 1], length = answer[at + 8] << 8 | answer[at + 9];
                    records[type] = (name.ToString().TrimEnd('.'), answer.Skip(at + 10).Take(length).ToArray());
                    at += 10 + length;
                }
                string id = File.ReadAllText(Path.Combine(desktop.Folder, "host-id.txt"));
                Assert.Equal("_pocketcam._tcp.local", records[12].name);
                // SRV data holds priority and weight (two bytes each) before the port, which is at
                // bytes 4–5.
                Assert.Equal(38443, records[33].data[4] << 8 | records[33].data[5]);
                Assert.Contains("id=" + id, Encoding.UTF8.GetString(records[16].data));
                Assert.Equal("pc-" + id + ".local", records[1].name);
                Assert.Equal(lan, new IPAddress(records[1].data));
            }
        }
    }
}
