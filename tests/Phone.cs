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
            Phone phone = await Open();
            await phone.Auth(device, token, code);
            return phone;
        }

        /// <summary>Connects and completes the TLS handshake, so the host has taken the connection, but sends no auth packet yet.</summary>
        public static async Task<Phone> Open()
        {
            var phone = new Phone();
            await phone.tcp.ConnectAsync("127.0.0.1", 38443);
            phone.Tls = new SslStream(phone.tcp.GetStream(), false, (s, certificate, chain, errors) => { phone.Certificate = certificate.GetRawCertData(); return true; });
            await phone.Tls.AuthenticateAsClientAsync("PocketCamera", null, SslProtocols.Tls12, false);
            return phone;
        }

        public async Task Auth(string device, string token = "", string code = "")
        {
            await Wire.Send(Tls, 1, new { device, token, code });
            byte[] answer = await Wire.Packet(Tls);
            Answer = Wire.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(answer, 1, answer.Length - 1));
        }

        public string Op { get { return (string)Answer["op"]; } }

        public void Dispose() { Tls?.Dispose(); tcp.Dispose(); }
    }
}
