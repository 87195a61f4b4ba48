/*
 * These tests read the host's video output from the shared memory UnityCapture_Data, always under
 * the UnityCapture_Mutx mutex. The first test writes a frame straight through VirtualCamera and
 * checks the output header and pixels. The second sends frames over the web bridge and checks that
 * the output is replaced while no licence is held.
 */
using System.Drawing;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PocketCamera.Tests
{
    [Collection("desktop")]
    public class CameraTests
    {
        readonly Desktop desktop;
        public CameraTests(Desktop desktop) { this.desktop = desktop; }

        /// <summary>Reads the shared memory while holding its mutex, so the host's output loop can't write meanwhile.</summary>
        static T Read<T>(System.Func<MemoryMappedViewAccessor, T> read)
        {
            using (var mutex = new Mutex(false, "UnityCapture_Mutx"))
            using (var map = MemoryMappedFile.OpenExisting("UnityCapture_Data"))
            using (var view = map.CreateViewAccessor())
            {
                mutex.WaitOne();
                // The mutex is held for the whole callback, so a write and the reads after it see
                // the same frame.
                try { return read(view); } finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>Red, green and blue of an output pixel; output row 0 is the bottom of the picture.</summary>
        static Color Pixel(MemoryMappedViewAccessor view, int x, int row)
        {
            // Pixels start after a 32-byte header, four bytes each, in rows 1920 wide. For
            // example, x 250 on row 10 is at 32 + (10·1920 + 250)·4 = 77832.
            long at = 32 + (row * 1920L + x) * 4;
            // Bytes are read in the order red, green, blue, so the expected colours below show the
            // channel order in memory.
            return Color.FromArgb(view.ReadByte(at), view.ReadByte(at + 1), view.ReadByte(at + 2));
        }

        [Fact]
        public void WriteLetterboxesFlipsAndSwaps()
        {
            using (var camera = new VirtualCamera())
            using (var frame = new Bitmap(640, 480))
            {
                using (Graphics graphics = Graphics.FromImage(frame))
                {
                    graphics.Clear(Color.Red);
                    graphics.FillRectangle(Brushes.Blue, 0, 0, 640, 240);
                }
                // A 640×480 frame scaled to 1080 rows becomes 1440 wide, with (1920 − 1440) / 2 =
                // 240 black columns on each side. So x 230 and 1690 are black, while x 250 and
                // 1670 are picture. Row 10 is near the bottom and shows the red lower half. Row
                // 1070 is near the top and shows the blue upper half.
                Read(view => {
                    Assert.True(camera.Write(frame));
                    Assert.Equal(66355200, view.ReadInt32(0));
                    Assert.Equal(1920, view.ReadInt32(4));
                    Assert.Equal(1080, view.ReadInt32(8));
                    Assert.Equal(Color.FromArgb(0, 0, 0), Pixel(view, 230, 10));
                    Assert.Equal(Color.FromArgb(255, 0, 0), Pixel(view, 250, 10));
                    Assert.Equal(Color.FromArgb(0, 0, 255), Pixel(view, 1670, 1070));
                    Assert.Equal(Color.FromArgb(0, 0, 0), Pixel(view, 1690, 1070));
                    return 0;
                });
            }
        }

        [Fact]
        public async Task UnlicensedOutputShowsActivationImage()
        {
            using (Bridge bridge = await Desktop.UntilFree(Bridge.Connect, b => b.Op))
            {
                long before = desktop.AcceptedFrames();
                Desktop.SendRaw(bridge.Pipe, 2, Desktop.Jpeg(Color.Red));
                // This waits until the host has counted the first frame, which proves the bridge
                // is live. The second frame and the short sleep then give the output loop time to
                // draw.
                Desktop.Until(() => desktop.AcceptedFrames() > before ? "" : null, 10);
                Desktop.SendRaw(bridge.Pipe, 2, Desktop.Jpeg(Color.Red));
                Thread.Sleep(200);
                // A red frame must not come through. This pixel near the top of the picture holds
                // a colour of the activation image instead.
                Assert.Equal(Color.FromArgb(16, 24, 19), Read(view => Pixel(view, 100, 979)));
            }
        }
    }
}
