/*
 * Feeds frames to the host over the web bridge's pipe. A JPEG and a raw frame must both be counted
 * as accepted. An unknown packet kind must make the host close the pipe. A bridge that connects
 * while a native phone holds a session must get busy.
 */
using System.Drawing;
using System.Threading.Tasks;
using Xunit;

namespace PocketCamera.Tests
{
    [Collection("desktop")]
    public class WebBridgeTests
    {
        readonly Desktop desktop;
        public WebBridgeTests(Desktop desktop) { this.desktop = desktop; }

        [Fact]
        public async Task JpegAndRawFramesAcceptedOtherKindsEnd()
        {
            using (Bridge bridge = await Desktop.UntilFree(Bridge.Connect, b => b.Op))
            {
                Assert.Equal("ok", bridge.Op);
                long before = desktop.AcceptedFrames();
                Desktop.SendRaw(bridge.Pipe, 2, Desktop.Jpeg(Color.Blue));
                byte[] raw = new byte[4 + 1920 * 1080 * 4];
                // The raw header is big-endian 16-bit width then height: 1920 becomes 7,128 and
                // 1080 becomes 4,56. Then come 1920×1080×4 = 8,294,400 bytes of four-byte pixels.
                raw[0] = 1920 >> 8; raw[1] = 1920 & 255; raw[2] = 1080 >> 8; raw[3] = 1080 & 255;
                Desktop.SendRaw(bridge.Pipe, 4, raw);
                Desktop.Until(() => desktop.AcceptedFrames() >= before + 2 ? "" : null, 10);
                // Kind 9 is neither of the frame kinds sent above. A read of 0 bytes within five
                // seconds shows the host ended the pipe.
                Desktop.SendRaw(bridge.Pipe, 9, new byte[1]);
                Task<int> read = bridge.Pipe.ReadAsync(new byte[1], 0, 1);
                Assert.Same(read, await Task.WhenAny(read, Task.Delay(5000)));
                Assert.Equal(0, read.Result);
            }
        }

        [Fact]
        public async Task BusyWhileANativePhoneSends()
        {
            using (Phone phone = await Desktop.UntilFree(() => Phone.Connect("phone-bridge-test", code: desktop.NativeCode()), p => p.Op))
            {
                Assert.Equal("ok", phone.Op);
                using (Bridge bridge = await Bridge.Connect()) Assert.Equal("busy", bridge.Op);
            }
        }
    }
}
