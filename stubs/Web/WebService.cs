// Stand-in for the local web service Web/PocketCameraWeb.exe and for the publisher's website,
// signaling and licence servers behind it, none of which can be had here. On 127.0.0.1:8080 it
// serves only what the host and the launcher call: the console page behind /launch, /site-status,
// /site-pair and /license-check, which always refuses since no licence server is reached. In place
// of the phone web page and its signaling, /phone-pair and /phone-frame take a phone's pairing and
// its JPEG frames, which are relayed to the host through the pipe PocketCamera.Web.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace PocketCamera
{
    static class WebService
    {
        const string Address = "http://127.0.0.1:8080/";
        static readonly string token = UrlSafe(Wire.Random(24));
        static readonly HashSet<string> phones = new HashSet<string>();
        static string code;
        static long expires;
        static bool signalingConnected;
        static DateTime lastFrame = DateTime.MinValue;
        static NamedPipeClientStream pipe;

        static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
        static string UrlSafe(string base64) { return base64.Replace('+', '-').Replace('/', '_').TrimEnd('='); }

        static async Task Main(string[] args)
        {
            bool console = Array.IndexOf(args, "--console") >= 0;
            var listener = new HttpListener();
            listener.Prefixes.Add(Address);
            // A second start finds the address taken and exits quietly, opening the console first
            // when asked.
            try { listener.Start(); }
            catch (Exception) { if (console) Open(Address + "launch"); return; }
            NewCode();
            if (console) Open(Address + "launch");
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                try { await Handle(context); }
                catch (Exception exception) { Console.Error.WriteLine(exception.Message); }
                finally { context.Response.Close(); }
            }
        }

        static void Open(string url)
        {
            try { Process.Start(url); } catch (Exception exception) { Console.Error.WriteLine("No browser: " + exception.Message); }
        }

        static async Task Handle(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            switch (context.Request.Url.AbsolutePath)
            {
                case "/launch":
                    context.Response.Redirect(Address + "console?token=" + token + (query["background"] == "1" ? "&background=1" : ""));
                    return;
                // The phone side has its own credentials, the pairing code and then its phone token.
                case "/phone-pair":
                    if (code == null || Now >= expires || !Wire.Equal(query["code"], code)) { Reply(context, 403, new { error = "配对码无效或已过期" }); return; }
                    code = null;
                    string phone = UrlSafe(Wire.Random(24));
                    phones.Add(phone);
                    Reply(context, 200, new { phone });
                    return;
                case "/phone-frame":
                    if (!phones.Contains(query["phone"] ?? "")) { Reply(context, 403, new { error = "手机网页尚未配对" }); return; }
                    await Relay(context);
                    return;
            }
            if (!Wire.Equal(query["token"], token)) { Reply(context, 403, new { error = "令牌无效" }); return; }
            switch (context.Request.Url.AbsolutePath)
            {
                case "/console":
                    if (query["background"] == "1") signalingConnected = true;
                    Send(context, 200, "text/html", "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>随行镜头 · 网页控制台</title></head><body><h1>随行镜头</h1><p>" +
                        WebUtility.HtmlEncode(Message()) + "</p><p>网页配对码：" + (Now < expires ? code : "无（请在随行镜头中刷新网页配对码）") + "</p></body></html>");
                    return;
                case "/site-status":
                    Reply(context, 200, new { message = Message(), pairing = code != null && Now < expires ? new { code, expires } : null, signalingConnected });
                    return;
                case "/site-pair":
                    NewCode();
                    Reply(context, 200, new { code, expires });
                    return;
                case "/license-check":
                    Reply(context, 200, new { ok = false, denied = true, error = "授权未通过：无法连接发布者的授权服务器" });
                    return;
            }
            Reply(context, 404, new { error = "not found" });
        }

        static void NewCode()
        {
            byte[] random = new byte[4];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(random);
            code = (BitConverter.ToUInt32(random, 0) % 1000000).ToString("D6");
            expires = Now + 5 * 60 * 1000;
        }

        static string Message()
        {
            if (DateTime.UtcNow - lastFrame < TimeSpan.FromSeconds(3)) return "手机网页正在发送画面";
            return phones.Count > 0 ? "手机网页已配对 · 等待画面" : "网站连接正常 · 等待手机网页配对";
        }

        /// <summary>Sends the JPEG body to the host as one kind-2 packet, connecting to the pipe when needed.</summary>
        static async Task Relay(HttpListenerContext context)
        {
            var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            if (pipe == null)
            {
                var client = new NamedPipeClientStream(".", "PocketCamera.Web", PipeDirection.InOut, PipeOptions.Asynchronous);
                byte[] answer;
                try { client.Connect(2000); answer = await Wire.Packet(client); }
                catch (Exception) { client.Dispose(); Reply(context, 503, new { error = "随行镜头未运行" }); return; }
                if (!Encoding.UTF8.GetString(answer, 1, answer.Length - 1).Contains("\"ok\""))
                {
                    client.Dispose();
                    Reply(context, 409, new { error = "随行镜头正在接收其他画面" });
                    return;
                }
                pipe = client;
            }
            int length = (int)body.Length + 1;
            byte[] packet = new byte[length + 4];
            packet[0] = (byte)(length >> 24); packet[1] = (byte)(length >> 16); packet[2] = (byte)(length >> 8); packet[3] = (byte)length; packet[4] = 2;
            body.Position = 0;
            body.Read(packet, 5, length - 1);
            try { await pipe.WriteAsync(packet, 0, packet.Length); await pipe.FlushAsync(); }
            catch (IOException)
            {
                // A broken pipe is dropped, so the next frame connects again.
                pipe.Dispose(); pipe = null;
                Reply(context, 503, new { error = "与随行镜头的连接已断开" });
                return;
            }
            lastFrame = DateTime.UtcNow;
            Reply(context, 200, new { ok = true });
        }

        static void Reply(HttpListenerContext context, int status, object value)
        {
            Send(context, status, "application/json", Wire.Json.Serialize(value));
        }

        static void Send(HttpListenerContext context, int status, string type, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
