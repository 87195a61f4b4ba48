using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

namespace PocketCamera.Tests
{
    /// <summary>A native iPhone App as the host sees it: TLS 1.2 on port 38443, then an auth packet.</summary>
    sealed class Phone : IDisposable
    {
        readonly TcpClient tcp = new TcpClient();
        public SslStream Tls;
        public byte[] Certificate;
        public Dictionary<string, object> Answer;

        public static async Task<Phone> Connect(string device, string token = "", string code = "")
        {
            var phone = new Phone();
            await phone.tcp.ConnectAsync("127.0.0.1", 38443);
            phone.Tls = new SslStream(phone.tcp.GetStream(), false, (s, certificate, chain, errors) => { phone.Certificate = certificate.GetRawCertData(); return true; });
            await phone.Tls.AuthenticateAsClientAsync("PocketCamera", null, SslProtocols.Tls12, false);
            await Wire.Send(phone.Tls, 1, new { device, token, code });
            byte[] answer = await Wire.Packet(phone.Tls);
            phone.Answer = Wire.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(answer, 1, answer.Length - 1));
            return phone;
        }

        public string Op { get { return (string)Answer["op"]; } }

        public void Dispose() { Tls?.Dispose(); tcp.Dispose(); }
    }
}
