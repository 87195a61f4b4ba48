/*
 * Drives the host's native-app listener through Phone clients over TLS. It covers pairing with the
 * one-time code, the host id and certificate fingerprint in the answer, a busy reply to a second
 * session, an accepted JPEG frame, and refusal after repeated wrong codes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace PocketCamera.Tests
{
    [Collection("desktop")]
    public class NativeAppTests
    {
        readonly Desktop desktop;
        public NativeAppTests(Desktop desktop) { this.desktop = desktop; }

        [Fact]
        public async Task PairReconnectSendAndBusy()
        {
            string token, code = desktop.NativeCode();
            using (Phone phone = await Phone.Open(), stranger = await Phone.Open())
            {
                // Holds the UI thread, so the next code is not made yet when a device with no code follows.
                desktop.Window.BeginInvoke(new Action(() => System.Threading.Thread.Sleep(2000)));
                await phone.Auth("phone-pair-test", code: code);
                Assert.Equal("ok", phone.Op);
                await stranger.Auth("phone-stranger-test");
                Assert.Equal("unauthorized", stranger.Op);
                Assert.Equal(File.ReadAllText(Path.Combine(desktop.Folder, "host-id.txt")), phone.Answer["host"]);
                using (SHA256 sha = SHA256.Create())
                    Assert.EndsWith(BitConverter.ToString(sha.ComputeHash(phone.Certificate)).Replace("-", ""), desktop.Text("电脑证书 SHA-256"));
                token = (string)phone.Answer["token"];
                // The paired token reconnects as the same device, but the host answers busy while
                // the first phone is still connected.
                using (Phone second = await Phone.Connect("phone-pair-test", token)) Assert.Equal("busy", second.Op);
                long before = desktop.AcceptedFrames();
                Desktop.SendRaw(phone.Tls, 2, Desktop.Jpeg(System.Drawing.Color.Red));
                Desktop.Until(() => desktop.AcceptedFrames() > before ? "" : null, 10);
            }
            // The host frees the camera once it sees the first phone gone.
            using (Phone again = await Desktop.UntilFree(() => Phone.Connect("phone-pair-test", token), p => p.Op))
                Assert.Equal("ok", again.Op);
        }

        [Fact]
        public async Task WrongCodesLockTheAddress()
        {
            // Picks a code that is sure to differ from the real one: 000000, or 000001 when the
            // real code is 000000.
            string code = desktop.NativeCode(), wrong = code == "000000" ? "000001" : "000000";
            for (int i = 0; i < 5; i++)
                using (Phone phone = await Phone.Connect("phone-lock-test", code: wrong)) Assert.Equal("unauthorized", phone.Op);
            // After five failures from this address, even the correct code is refused.
            using (Phone phone = await Phone.Connect("phone-lock-test", code: code)) Assert.Equal("unauthorized", phone.Op);
            desktop.NativeCode();
        }
    }
}
